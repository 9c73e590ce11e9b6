/*
 * Declares the main view model. It is notified of connection and of provider or reader reloads,
 * and it reports which card is selected.
 */
namespace CloudSignerNg.Interfaces;

public interface IMainModel : IViewModel
{
    void OnConnected();
    void OnReloadProviders();
    void OnReloadReaders();

    bool IsCardSelected(ICarouselCardViewModel cardModel);
    ICarouselCardViewModel GetSelectedCard();
}
