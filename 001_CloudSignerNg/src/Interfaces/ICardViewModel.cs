namespace CloudSignerNg.Interfaces;

/// <summary>
/// Card page model; it takes the card selection forwarded by the main window.
/// </summary>
public interface ICardViewModel : IPageViewModel, IUiEvents
{
}
