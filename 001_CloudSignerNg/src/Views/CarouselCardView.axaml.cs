/*
 * Code-behind for an Avalonia user control whose constructor only loads its XAML-defined content.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace CloudSignerNg.Views;

public partial class CarouselCardView : UserControl
{
    public CarouselCardView()
    {
        InitializeComponent();
    }
}
