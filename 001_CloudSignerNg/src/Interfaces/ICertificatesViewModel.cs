/*
 * Declares a certificates page that also receives UI selection events and updates from a card
 * model.
 */
namespace CloudSignerNg.Interfaces;

public interface ICertificatesViewModel : IPageViewModel, IUiEvents
{
    void Update(ICarouselCardViewModel cardModel);
}
