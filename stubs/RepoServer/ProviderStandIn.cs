// Stand-in for the repository server (RepoServer): a plain provider. It watches for new data and
// sign transactions and works them through their states, writing to the store through the same
// Repository.Handle path as RPC requests, so every step is published.
//
// Data transaction (/providers/<p>/data_transactions/<id>, State New): refused (State Error) when
// the provider is missing or disconnected (code 1), the code is not the accepted one (code 1) or
// the card is missing (code 2); otherwise the card gets a serial number and two fresh RSA 2048
// keys with self-signed certificates, then the transaction goes Pending, then Done.
//
// Sign transaction (/providers/<p>/sign_transactions/<id>, State New): a leading "STT" (session
// marker) is stripped from Authorization; refused (State Error, code 1) when the provider is
// missing or disconnected or the code is not the accepted one; otherwise Pending, Processing and
// Done, and just before Done the UseCounter of each signature's key on the card goes up by one.
// The signature nodes themselves are left to the desktop program.
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using CloudSigner.DataModel;
using CloudSigner.RepoClient;

namespace RepoServer;

public sealed partial class ProviderStandIn
{
	private static readonly TimeSpan Step = TimeSpan.FromMilliseconds(300);
	private static readonly TimeSpan Signing = TimeSpan.FromSeconds(2);

	private readonly Repository _repository;
	private readonly string _acceptedOtt;

	public ProviderStandIn(Repository repository, string acceptedOtt)
	{
		_repository = repository;
		_acceptedOtt = acceptedOtt;
		repository.Created += OnCreated;
	}

	[GeneratedRegex("^/providers/(?<provider>[^/]+)/data_transactions/[^/]+$")]
	private static partial Regex DataTransactionPath();

	[GeneratedRegex("^/providers/(?<provider>[^/]+)/sign_transactions/[^/]+$")]
	private static partial Regex SignTransactionPath();

	private void OnCreated(string path, JsonObject node)
	{
		var data = DataTransactionPath().Match(path);
		var sign = SignTransactionPath().Match(path);
		if (!data.Success && !sign.Success)
			return;
		var provider = "/providers/" + (data.Success ? data : sign).Groups["provider"].Value;
		Task.Run(async () =>
		{
			try
			{
				if (data.Success)
				{
					var transaction = Deserialize<DataTransaction>(node);
					if (transaction?.State == State.New)
						await RunDataTransaction(provider, path, transaction);
				}
				else
				{
					var transaction = Deserialize<SignTransaction>(node);
					if (transaction?.State == State.New)
						await RunSignTransaction(provider, path, transaction);
				}
			}
			catch (Exception e)
			{
				Log($"{path}: {e.Message}");
			}
		});
	}

	private async Task RunDataTransaction(string provider, string path, DataTransaction transaction)
	{
		await Task.Delay(Step);
		var refusal = Refusal(provider, transaction.Authorization);
		if (refusal == null && (string.IsNullOrEmpty(transaction.Card) || _repository.Get(transaction.Card) == null))
			refusal = (2, "Card not found");
		if (refusal is var (code, description))
		{
			Log($"{path}: refused ({description})");
			SetError(path, code, description);
			return;
		}

		var serial = Convert.ToHexString(RandomNumberGenerator.GetBytes(8));
		var keys = new[] { MakeKey(serial, 1), MakeKey(serial, 2) };
		Patch(transaction.Card, new JsonObject
		{
			["SerialNumber"] = serial,
			["Keys"] = JsonSerializer.SerializeToNode(keys, RepoJson.Options),
			["SyncStatus"] = nameof(SyncStatus.Synchronized),
			["SyncStatusCheckRequired"] = false,
		});
		Log($"{path}: card {transaction.Card} filled, serial {serial}");

		if (!SetState(path, State.Pending))
			return;
		await Task.Delay(Step);
		if (StillRunning(path))
			SetState(path, State.Done);
	}

	private async Task RunSignTransaction(string provider, string path, SignTransaction transaction)
	{
		await Task.Delay(Step);
		var code = transaction.Authorization ?? "";
		if (code.StartsWith("STT", StringComparison.Ordinal))
			code = code[3..];
		if (Refusal(provider, code) is var (errorCode, description))
		{
			Log($"{path}: refused ({description})");
			SetError(path, errorCode, description);
			return;
		}

		if (!StillRunning(path) || !SetState(path, State.Pending))
			return;
		await Task.Delay(Step);
		if (!StillRunning(path) || !SetState(path, State.Processing))
			return;
		await Task.Delay(Signing);
		if (!StillRunning(path))
			return;
		CountKeyUses(transaction);
		SetState(path, State.Done);
	}

	/// <summary>Why the provider refuses the code, or null when it accepts it.</summary>
	private (int Code, string Description)? Refusal(string providerPath, string code)
	{
		var provider = Deserialize<Provider>(_repository.Get(providerPath));
		if (provider == null || provider.Disconnected)
			return (1, "The provider is disconnected");
		if (code != _acceptedOtt)
			return (1, "The one-time code was refused");
		return null;
	}

	private void CountKeyUses(SignTransaction transaction)
	{
		var cardNode = string.IsNullOrEmpty(transaction.Card) ? null : _repository.Get(transaction.Card);
		var card = Deserialize<Card>(cardNode);
		if (card == null)
		{
			Log($"card {transaction.Card} not found, no key use counted");
			return;
		}
		var counted = 0;
		foreach (var reference in transaction.Signatures ?? [])
		{
			if (string.IsNullOrEmpty(reference?.Reference))
				continue;
			var signature = Deserialize<Signature>(_repository.Get(reference.Reference));
			var key = signature == null ? null : card.Keys?.FirstOrDefault(k => k.KeyId == signature.KeyId);
			if (key == null)
				continue;
			key.UseCounter++;
			counted++;
		}
		if (counted > 0)
			Patch(transaction.Card, new JsonObject { ["Keys"] = JsonSerializer.SerializeToNode(card.Keys, RepoJson.Options) });
	}

	/// <summary>False once the transaction is gone or finished by someone else (e.g. canceled).</summary>
	private bool StillRunning(string path)
	{
		var transaction = Deserialize<TransactionBase>(_repository.Get(path));
		return transaction != null && transaction.State is not (State.Done or State.Failed or State.Canceled or State.Error);
	}

	private bool SetState(string path, State state) =>
		Patch(path, new JsonObject { ["State"] = state.ToString() });

	private void SetError(string path, int code, string description) =>
		Patch(path, new JsonObject
		{
			["State"] = nameof(State.Error),
			["Error"] = new JsonObject { ["Code"] = code, ["Description"] = description },
		});

	private bool Patch(string path, JsonObject body)
	{
		var reply = _repository.Handle(new RepoRequest { Op = RepoOp.Patch, Path = path, Body = body });
		if (!reply.Ok)
			Log($"patch {path} failed: {reply.Error}");
		return reply.Ok;
	}

	private static Key MakeKey(string serial, int n)
	{
		using var rsa = RSA.Create(2048);
		var name = new X500DistinguishedName($"CN=Virtual card {serial} key {n}");
		var request = new CertificateRequest(name, rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
		request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
		request.CertificateExtensions.Add(new X509KeyUsageExtension(
			X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.NonRepudiation, true));
		request.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(request.PublicKey, false));
		var now = DateTimeOffset.UtcNow;
		using var certificate = request.CreateSelfSigned(now, now.AddYears(2));
		var parameters = rsa.ExportParameters(false);
		return new Key
		{
			KeyId = $"{serial}-k{n}",
			CertificateId = $"{serial}-c{n}",
			Label = $"Signing key {n}",
			KeyAlg = "RSA",
			Lenght = 2048,
			UseCounter = 0,
			Certificate = Convert.ToBase64String(certificate.Export(X509ContentType.Cert)),
			PublicExponent = Convert.ToBase64String(parameters.Exponent),
			PublicModulus = Convert.ToBase64String(parameters.Modulus),
		};
	}

	private static T Deserialize<T>(JsonObject node) where T : class =>
		node == null ? null : node.Deserialize<T>(RepoJson.Options);

	private static void Log(string line) => Console.WriteLine($"provider: {line}");
}
