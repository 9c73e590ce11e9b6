/*
 * Avalonia user control whose constructor only loads its markup content.
 */
using Avalonia.Controls;

namespace CloudSignerNg.Views;

public partial class KeysView : UserControl
{
    public KeysView()
    {
        // Builds the control tree declared in the matching .axaml markup.
        InitializeComponent();
    }
}
