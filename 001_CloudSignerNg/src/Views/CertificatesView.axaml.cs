/*
 * Avalonia user control whose constructor builds its XAML-defined content.
 */
using Avalonia.Controls;

namespace CloudSignerNg.Views;

public partial class CertificatesView : UserControl
{
    public CertificatesView()
    {
        InitializeComponent(true);
    }
}
