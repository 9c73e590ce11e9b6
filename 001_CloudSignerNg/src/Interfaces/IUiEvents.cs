/*
 * Declares the callbacks raised when a card, certificate or key entry is selected.
 */
namespace CloudSignerNg.Interfaces;

public interface IUiEvents
{
    void OnCardSelected(ICarouselCardViewModel cardModel);
    void OnCertificateSelected(ICertificateViewModel certificateModel);
    void OnKeySelected(IKeyViewModel keyModel);
}
