/*
 * Declares the root view model contract, whose single member is a callback for when the view is
 * shown.
 */
namespace CloudSignerNg.Interfaces;

public interface IViewModel
{
    void OnShow();
}
