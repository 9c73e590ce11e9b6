/*
 * Declares a view model that can be shown and cleared, used as the base of the page interfaces.
 */
namespace CloudSignerNg.Interfaces;

public interface IPageViewModel : IViewModel
{
    void Clear();
}
