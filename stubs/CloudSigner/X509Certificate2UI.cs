// Stand-in for the Windows-only certificate dialog: writes the certificate's text form to
// standard output instead of showing a window.
namespace System.Security.Cryptography.X509Certificates;

public static class X509Certificate2UI
{
	public static void DisplayCertificate(X509Certificate2 certificate, IntPtr hwndParent)
	{
		Console.WriteLine(certificate.ToString(true));
	}
}
