/*
 * Declares a page view model that also reports whether a transaction is in progress.
 */
namespace CloudSignerNg.Interfaces;

public interface IAddNewCardViewModel : IPageViewModel
{
    bool TransactionInProgress { get; }
}
