/*
 * Declares navigation that handles UI selection events, switches views by name and accepts an
 * INavigation proxy.
 */
namespace CloudSignerNg.Interfaces;

public interface INavigation : IUiEvents
{
    void InjectProxy(INavigation ni);
    void OnAddNewVirtualCard();
    void OnCardsView();

    void ChangeView(string viewName);
}
