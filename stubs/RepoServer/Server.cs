// Stand-in for the repository server (RepoServer): `RepoServer [--seed <file>]`. Binds a NetMQ
// response socket (RPC: one JSON RepoRequest frame in, one JSON RepoReply frame out) and a
// publisher socket (one JSON RepositoryChange frame per change) at the addresses of RepoConfig,
// prints "RepoServer ready" and serves until a shutdown request (exit 0) or Ctrl+C. Both sockets
// are used only on the poller thread; changes made elsewhere (provider stand-in) reach the
// publisher through a NetMQQueue. Exit code 2: bad arguments, unreadable seed or failed bind.
using System.Text.Json;
using CloudSigner.DataModel;
using CloudSigner.RepoClient;
using NetMQ;
using NetMQ.Sockets;

namespace RepoServer;

public static class Server
{
	public const string ReadyLine = "RepoServer ready";

	public static int Run(string[] args)
	{
		var seedFile = Path.Combine(AppContext.BaseDirectory, "seed.json");
		for (var i = 0; i < args.Length; i++)
		{
			if (args[i] == "--seed" && i + 1 < args.Length)
				seedFile = args[++i];
			else
			{
				Console.Error.WriteLine($"RepoServer: unknown argument '{args[i]}'");
				Console.Error.WriteLine("usage: RepoServer [--seed <file>] | RepoServer sign --card <cardPath> --text <text> [--key <keyId>]");
				return 2;
			}
		}

		var outbox = new NetMQQueue<string>();
		var stopped = false;
		var repository = new Repository(change =>
		{
			if (stopped)
				return;
			Console.WriteLine($"pub {change.TypeOfChange} {change.Subject}");
			outbox.Enqueue(JsonSerializer.Serialize(change, RepoJson.Options));
		});

		string acceptedOtt;
		try
		{
			acceptedOtt = Seed.Load(seedFile, repository);
		}
		catch (Exception e)
		{
			Console.Error.WriteLine($"RepoServer: cannot read the seed {seedFile}: {e.Message}");
			outbox.Dispose();
			return 2;
		}
		_ = new ProviderStandIn(repository, acceptedOtt);

		var config = new RepoConfig();
		config.Load();
		var responder = new ResponseSocket();
		var publisher = new PublisherSocket();
		responder.Options.Linger = TimeSpan.FromSeconds(1);
		publisher.Options.Linger = TimeSpan.FromSeconds(1);
		try
		{
			responder.Bind(config.TcpRpcAddress);
			publisher.Bind(config.TcpBroadcastAddress);
		}
		catch (Exception e)
		{
			Console.Error.WriteLine($"RepoServer: cannot bind {config.TcpRpcAddress} / {config.TcpBroadcastAddress}: {e.GetType().Name}: {e.Message}");
			responder.Dispose();
			publisher.Dispose();
			outbox.Dispose();
			return 2;
		}

		var poller = new NetMQPoller { responder, outbox };
		outbox.ReceiveReady += (_, e) =>
		{
			while (e.Queue.TryDequeue(out var frame, TimeSpan.Zero))
				publisher.SendFrame(frame);
		};
		responder.ReceiveReady += (_, e) =>
		{
			if (Serve(e.Socket, repository))
				poller.StopAsync();
		};
		Console.CancelKeyPress += (_, e) =>
		{
			e.Cancel = true;
			poller.StopAsync();
		};

		Console.WriteLine(ReadyLine);
		Console.Out.Flush();
		poller.Run();

		// Changes queued after the last poll still go out; later ones are dropped.
		repository.RunLocked(() => stopped = true);
		while (outbox.TryDequeue(out var frame, TimeSpan.Zero))
			publisher.SendFrame(frame);
		poller.Dispose();
		outbox.Dispose();
		responder.Dispose();
		publisher.Dispose();
		NetMQConfig.Cleanup(block: true);
		Console.WriteLine("RepoServer stopped");
		return 0;
	}

	/// <summary>Answers one request; true when it was a shutdown.</summary>
	private static bool Serve(NetMQSocket socket, Repository repository)
	{
		var frames = socket.ReceiveMultipartStrings();
		RepoRequest request = null;
		RepoReply reply;
		try
		{
			request = JsonSerializer.Deserialize<RepoRequest>(frames[0], RepoJson.Options)
				?? throw new InvalidOperationException("empty request");
			reply = request.Op == RepoOp.Shutdown ? new RepoReply { Ok = true } : repository.Handle(request);
		}
		catch (Exception e)
		{
			reply = new RepoReply { Ok = false, Error = e.Message };
		}

		var what = request == null ? "?"
			: request.Op == RepoOp.Batch ? $"batch of {request.Batch?.Count ?? 0}"
			: string.IsNullOrEmpty(request.Path) ? request.Op : $"{request.Op} {request.Path}";
		Console.WriteLine($"rpc {what}: {(reply.Ok ? "ok" : "error: " + reply.Error)}");
		socket.SendFrame(JsonSerializer.Serialize(reply, RepoJson.Options));
		return request?.Op == RepoOp.Shutdown;
	}
}
