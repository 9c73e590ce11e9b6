/*
 * Declares a card entry that holds a Card, tracks its selection state and can be updated from a
 * Card.
 */
using CloudSigner.DataModel;

namespace CloudSignerNg.Interfaces;

public interface ICarouselCardViewModel
{
    Card Card { get; set; }
    bool Selected { get; set; }

    void Update(Card card);
}
