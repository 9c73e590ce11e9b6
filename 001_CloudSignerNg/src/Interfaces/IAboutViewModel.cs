namespace CloudSignerNg.Interfaces;

/// <summary>
/// About page model: versions, providers and the licence.
/// </summary>
public interface IAboutViewModel : IPageViewModel
{
}
