/*
 * Code-behind for an Avalonia user control whose constructor only loads its XAML layout.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace CloudSignerNg.Views;

public partial class AboutView : UserControl
{
    public AboutView()
    {
        InitializeComponent();
    }
}
