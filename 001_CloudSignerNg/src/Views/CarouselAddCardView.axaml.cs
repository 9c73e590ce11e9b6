using Avalonia.Controls;

namespace CloudSignerNg.Views;

public partial class CarouselAddCardView : UserControl
{
    /// <summary>
    /// The carousel's "add card" tile; its button runs OnAddCardCommand.
    /// </summary>
    public CarouselAddCardView()
    {
        InitializeComponent();
    }
}
