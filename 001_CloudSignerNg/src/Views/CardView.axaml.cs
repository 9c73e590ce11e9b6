using Avalonia.Controls;
using CloudSignerNg.ViewModels;
using DialogHostAvalonia;

namespace CloudSignerNg.Views;

/// <summary>
///  Represents the view and it's logic mapped to an BaseCard.
/// </summary>
public partial class CardView : UserControl
{
    /// <summary>
    /// All behaviour lives in the XAML bindings; this class only loads markup.
    /// </summary>
    public CardView()
    {
        InitializeComponent();
    }
}
