// Stand-in for the repository server (RepoServer): `RepoServer sign --card <cardPath> --text <text>
// [--key <keyId>]`, the PKCS#11 side. It creates a New signature under the card (SHA-256 of the
// UTF-8 text, base64), prints its path, then polls it every 200 ms until the desktop program has
// finished it and prints the final state name alone on the last line.
// A signature removed meanwhile (e.g. with its card) prints "Removed".
// Exit code: 0 Done, 1 Failed / Canceled / Error / Removed, 2 bad arguments, no server, card missing or
// keyless, 3 no final state within 10 minutes.
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using CloudSigner.DataModel;
using CloudSigner.RepoClient;

namespace RepoServer;

public static class SignCommand
{
	private static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(200);
	private static readonly TimeSpan Timeout = TimeSpan.FromMinutes(10);
	private const long Algorithm = 0x40;

	public static int Run(string[] args)
	{
		string cardPath = null, text = null, keyId = null;
		for (var i = 0; i + 1 < args.Length; i += 2)
		{
			switch (args[i])
			{
				case "--card": cardPath = args[i + 1]; break;
				case "--text": text = args[i + 1]; break;
				case "--key": keyId = args[i + 1]; break;
				default: return Usage($"unknown argument '{args[i]}'");
			}
		}
		if (args.Length % 2 != 0)
			return Usage($"'{args[^1]}' needs a value");
		if (string.IsNullOrEmpty(cardPath) || text == null)
			return Usage("--card and --text are required");

		var config = new RepoConfig();
		config.Load();
		var client = new RpcRepoClient();
		client.Initialize(config.TcpRpcAddress, config.TcpBroadcastAddress);
		client.Connect();
		try
		{
			return Sign(client, cardPath, text, keyId);
		}
		catch (Exception e) when (e is TimeoutException or InvalidOperationException)
		{
			Console.Error.WriteLine($"sign: {e.Message}");
			return 2;
		}
		finally
		{
			client.Disconnect();
		}
	}

	private static int Sign(RpcRepoClient client, string cardPath, string text, string keyId)
	{
		var card = client.Read<Card>(cardPath);
		if (card == null)
		{
			Console.Error.WriteLine($"sign: no card at {cardPath}");
			return 2;
		}
		if (card.Keys == null || card.Keys.Length == 0)
		{
			Console.Error.WriteLine($"sign: the card {cardPath} has no keys");
			return 2;
		}

		var collection = RepoPath.Combine(cardPath, "signatures");
		var path = RepoPath.Combine(collection, client.GetNewNodeId(collection));
		client.Create(path, new Signature
		{
			State = State.New,
			Card = cardPath,
			InputData = Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(text))),
			KeyId = keyId ?? card.Keys[0].KeyId,
			ProcessName = Process.GetCurrentProcess().ProcessName,
			ProcessExeName = Environment.ProcessPath ?? "",
			Algorithm = Algorithm,
			Description = "Signing request: " + text,
		});
		Console.WriteLine(path);

		var deadline = DateTime.UtcNow + Timeout;
		while (DateTime.UtcNow < deadline)
		{
			Thread.Sleep(PollInterval);
			Signature signature;
			try
			{
				signature = client.Read<Signature>(path);
			}
			catch (TimeoutException e)
			{
				Console.Error.WriteLine($"sign: {e.Message} (still waiting)");
				continue;
			}
			if (signature == null)
			{
				Console.Error.WriteLine($"sign: {path} was removed");
				Console.WriteLine("Removed");
				return 1;
			}
			if (signature.State is State.Done or State.Failed or State.Canceled or State.Error)
			{
				Console.WriteLine(signature.State.ToString());
				return signature.State == State.Done ? 0 : 1;
			}
		}
		Console.Error.WriteLine($"sign: {path} not finished within {Timeout.TotalMinutes} minutes");
		return 3;
	}

	private static int Usage(string problem)
	{
		Console.Error.WriteLine($"sign: {problem}");
		Console.Error.WriteLine("usage: RepoServer sign --card <cardPath> --text <text> [--key <keyId>]");
		return 2;
	}
}
