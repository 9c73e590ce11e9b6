/*
 * Declares a selectable certificate entry that can display its certificate.
 */
namespace CloudSignerNg.Interfaces;

public interface ICertificateViewModel
{
    bool Selected { get; set; }
    void ShowCertificate();
}
