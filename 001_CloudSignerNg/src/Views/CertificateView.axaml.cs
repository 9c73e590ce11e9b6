/*
 * Code-behind for an Avalonia user control whose constructor loads its markup.
 */
using Avalonia.Controls;

namespace CloudSignerNg.Views;

public partial class CertificateView : UserControl
{
	public CertificateView()
	{
		// Named child controls exist only after this call.
		InitializeComponent();
	}
}
