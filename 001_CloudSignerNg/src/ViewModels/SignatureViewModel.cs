/*
 * Builds display data for one signature on a card. It finds the card key whose KeyId matches the
 * signature's and parses that key's certificate into subject, issuer and expiry text. The
 * signature's Base64 input data is shown as hex in a chunked full form and a shortened form, and a
 * command toggles Details. Update records a per-signature error, which makes State report Error
 * while it is held.
 */
using System;
using System.Linq;
using System.Reactive;
using System.Security.Cryptography.X509Certificates;
using CloudSigner.DataModel;
using CloudSignerNg.Interfaces;
using CloudSignerNg.Util;
using ReactiveUI;

namespace CloudSignerNg.ViewModels;

public class SignatureViewModel : ViewModelBase
{
    private readonly Card _card;
    private Signature _signature;

    private string _process = "";
    private readonly X509Certificate2? _x509Certificate;

    private string _subject = "";
    private string _issuer = "";
    private string _validTo = "";
    private string _hash = "";
    private string _hashShort = "";
    private bool _details;

    private Error? _error;

    public SignatureViewModel(Card card, Signature signature)
    {
        _card = card;
        _signature = signature;

        // If no key matches, or the certificate cannot be parsed, subject, issuer and expiry all
        // stay empty.
        var key = _card.Keys.Where(v => v.KeyId.CompareTo(signature.KeyId) == 0).FirstOrDefault();
        var subject = "";
        var issuer = "";
        var valid = "";

        if (key != null)
        {
            _x509Certificate = CertificateUtil.CertFromString(key.Certificate);
            if (_x509Certificate != null)
            {
                subject = _x509Certificate.GetNameInfo(X509NameType.SimpleName, false);
                // The second argument chooses the name source: true reads the issuer's simple
                // name, false the subject's.
                issuer = _x509Certificate.GetNameInfo(X509NameType.SimpleName, true);
                // Formatted with the current culture, so the expiry text follows the user's
                // locale.
                valid = _x509Certificate.NotAfter.ToString(System.Globalization.CultureInfo.CurrentCulture);
            }
        }

        ChangeDetailsVisibility = ReactiveCommand.Create(() => { Details = !Details; });
        Process = _signature.ProcessName;
        Subject = subject;
        Issuer = issuer;
        ValidTo = valid;
        // Both forms derive from the same hex string; only the DataUtil formatting applied to it
        // differs.
        Hash = DataUtil.ChunkSplitter(DataUtil.Base64ToHex(_signature.InputData), DataUtil.MAX_CHUNK);
        HashShort = DataUtil.Shorten(DataUtil.Base64ToHex(_signature.InputData), DataUtil.MAX_SUBLENGTH);
    }

    public Signature Signature
    {
        get => _signature;
        set { this.RaiseAndSetIfChanged(ref _signature, value); }
    }

    public string Process
    {
        get => _process;
        set { this.RaiseAndSetIfChanged(ref _process, value); }
    }

    public string ProcessExecutable => Signature.ProcessExeName;

    public string KeyId => Signature.KeyId;

    public long KeyUseCounter
    {
        // Looked up again on every read, returning 0 when no card key matches the signature's
        // KeyId.
        get => _card.Keys.Where(v => v.KeyId.CompareTo(Signature.KeyId) == 0).FirstOrDefault()?.UseCounter ?? 0;
    }

    public string KeyLabel
    {
        get => _card.Keys.Where(v => v.KeyId.CompareTo(Signature.KeyId) == 0).FirstOrDefault()?.Label ?? "";
    }

    public long Algorithm => Signature.Algorithm;

    public string Subject
    {
        get => _subject;
        set { this.RaiseAndSetIfChanged(ref _subject, value); }
    }

    public string Issuer
    {
        get => _issuer;
        set { this.RaiseAndSetIfChanged(ref _issuer, value); }
    }

    public string ValidTo
    {
        get => _validTo;
        set { this.RaiseAndSetIfChanged(ref _validTo, value); }
    }

    public string Hash
    {
        get => _hash;
        set { this.RaiseAndSetIfChanged(ref _hash, value); }
    }

    public string HashShort
    {
        get => _hashShort;
        set { this.RaiseAndSetIfChanged(ref _hashShort, value); }
    }

    public bool Details
    {
        get => _details;
        set { this.RaiseAndSetIfChanged(ref _details, value); }
    }

    public ReactiveCommand<Unit, Unit> ChangeDetailsVisibility { get; }

    public string NodePath => Signature.NodePath ?? "";

    public string ErrorDescription => _error?.Description ?? "";

    /// <summary>
    /// A held error overrides whatever state the signature itself carries.
    /// </summary>
    public State State => _error != null ? State.Error : _signature.State;

    public void Update(SignTransaction signTransaction, SignatureReference sr)
    {
        // Replaced on every call, so a reference without an error clears a previous one.
        _error = sr.Error;

        // The signature's own state is overwritten only for Complete, or for Error with code 7;
        // any other transaction state leaves it as it was.
        if (signTransaction.State == State.Complete ||
            (signTransaction.State == State.Error && signTransaction.Error.Code == 7))
        {
            _signature.State = signTransaction.State;
        }

        // Raised by hand because State and ErrorDescription are computed from fields that have no
        // setters.
        this.RaisePropertyChanged(nameof(State));
        this.RaisePropertyChanged(nameof(ErrorDescription));
    }
}
