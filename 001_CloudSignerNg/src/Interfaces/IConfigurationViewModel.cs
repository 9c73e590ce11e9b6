namespace CloudSignerNg.Interfaces;

/// <summary>
/// Settings page model.
/// </summary>
public interface IConfigurationViewModel : IPageViewModel
{
}
