/*
 * Declares a key entry whose only member is a settable selection flag.
 */
namespace CloudSignerNg.Interfaces;

public interface IKeyViewModel
{
    bool Selected { get; set; }
}
