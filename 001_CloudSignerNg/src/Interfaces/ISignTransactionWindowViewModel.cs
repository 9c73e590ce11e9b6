/*
 * Declares a window model that reports whether it accepts a given signature.
 */
using CloudSigner.DataModel;

namespace CloudSignerNg.Interfaces;

public interface ISignTransactionWindowViewModel
{
    bool AcceptSignature(Signature signature);
}
