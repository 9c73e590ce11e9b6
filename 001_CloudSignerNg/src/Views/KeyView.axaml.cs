/*
 * Avalonia user control whose constructor loads its companion XAML layout.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace CloudSignerNg.Views
{
    public partial class KeyView : UserControl
    {
        public KeyView()
        {
            InitializeComponent();
        }
    }
}
