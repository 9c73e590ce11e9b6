/*
 * Declares a keys page that also receives UI selection events and updates from a card model.
 */
namespace CloudSignerNg.Interfaces;

public interface IKeysViewModel : IPageViewModel, IUiEvents
{
    void Update(ICarouselCardViewModel cardModel);
}
