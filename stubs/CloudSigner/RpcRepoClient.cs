// Stand-in for the vendor library CloudSigner.RepoClient: talks to the RepoServer, one JSON request
// and one JSON reply per call over a NetMQ request socket, and hears its changes on a subscriber socket.
using System.Text.Json;
using CloudSigner.DataModel;
using NetMQ;
using NetMQ.Monitoring;
using NetMQ.Sockets;

namespace CloudSigner.RepoClient;

public interface IRpcRepoClient
{
	Reader[] GetReaders();
	Card[] GetCards();
	Provider[] GetProviders();
	void Create(string path, object node);
	void Update(string path, object node);
	void Patch(string path, object patch);
	bool Exists(string path);
	string GetNewNodeId(string collectionPath);
	T Read<T>(string path) where T : RepoNode;
	void Delete<T>(string path);
	RepoBatch StartBatch();
	void ExecuteBatch(RepoBatch batch);
	Signature[] GetSignatures(SignTransaction transaction);
}

public class RpcRepoClient : IRpcRepoClient
{
	private static readonly TimeSpan ReplyTimeout = TimeSpan.FromSeconds(5);
	private const SocketEvents MonitoredEvents = SocketEvents.Connected | SocketEvents.Disconnected | SocketEvents.ConnectRetried;

	private readonly object sync = new();
	private string rpcAddress;
	private string broadcastAddress;
	private SynchronizationContext context;
	private NetMQPoller poller;
	private RequestSocket request;
	private NetMQMonitor requestMonitor;
	private SubscriberSocket subscriber;
	private NetMQMonitor subscriberMonitor;

	public ISocketMonitor RpcMonitor { get; private set; }
	public ISocketMonitor SubscriberMonitor { get; private set; }

	/// <summary>Raised for every change the RepoServer publishes.</summary>
	public event Action<RepositoryChange> SubscriberHandler;

	public void Initialize(string rpcAddress, string broadcastAddress)
	{
		this.rpcAddress = rpcAddress;
		this.broadcastAddress = broadcastAddress;
		RpcMonitor ??= new SocketMonitor();
		SubscriberMonitor ??= new SocketMonitor();
	}

	/// <summary>Opens both sockets. Events are raised on the SynchronizationContext current here.</summary>
	public void Connect()
	{
		lock (sync)
		{
			if (poller != null)
				return;
			if (rpcAddress == null || broadcastAddress == null)
				throw new InvalidOperationException("RpcRepoClient.Initialize was not called.");

			context = SynchronizationContext.Current;
			poller = new NetMQPoller();

			subscriber = new SubscriberSocket();
			subscriber.Options.Linger = TimeSpan.Zero;
			subscriber.ReceiveReady += OnBroadcast;
			subscriber.Subscribe("");
			subscriberMonitor = StartMonitor(subscriber, (SocketMonitor)SubscriberMonitor);
			poller.Add(subscriber);
			subscriber.Connect(broadcastAddress);

			OpenRequestSocket();
			poller.RunAsync("RpcRepoClient", true);
		}
	}

	public void Disconnect()
	{
		NetMQPoller oldPoller;
		NetMQMonitor[] monitors;
		NetMQSocket[] sockets;
		lock (sync)
		{
			if (poller == null)
				return;
			oldPoller = poller;
			monitors = [requestMonitor, subscriberMonitor];
			sockets = [request, subscriber];
			poller = null;
			request = null;
			requestMonitor = null;
			subscriber = null;
			subscriberMonitor = null;
		}
		if (oldPoller.CanExecuteTaskInline)
			Task.Run(() => Close(oldPoller, monitors, sockets)); // a poller cannot be disposed from its own thread
		else
			Close(oldPoller, monitors, sockets);
	}

	/// <summary>Asks the RepoServer to exit.</summary>
	public void Shutdown() => Call(new RepoRequest { Op = RepoOp.Shutdown });

	public Reader[] GetReaders() => List<Reader>("/readers");

	public Card[] GetCards() => List<Card>("/cards");

	public Provider[] GetProviders() => List<Provider>("/providers");

	public void Create(string path, object node) => Call(new RepoRequest { Op = RepoOp.Create, Path = path, Body = RepoBatch.ToJson(node) });

	public void Update(string path, object node) => Call(new RepoRequest { Op = RepoOp.Update, Path = path, Body = RepoBatch.ToJson(node) });

	public void Patch(string path, object patch) => Call(new RepoRequest { Op = RepoOp.Patch, Path = path, Body = RepoBatch.ToJson(patch) });

	public bool Exists(string path) => Call(new RepoRequest { Op = RepoOp.Exists, Path = path }).Exists;

	public string GetNewNodeId(string collectionPath) => Call(new RepoRequest { Op = RepoOp.NewId, Path = collectionPath }).Id;

	public T Read<T>(string path) where T : RepoNode
	{
		var body = Call(new RepoRequest { Op = RepoOp.Read, Path = path }).Body;
		if (body == null)
			return null;
		var node = body.Deserialize<T>(RepoJson.Options);
		if (node != null)
			node.NodePath = path;
		return node;
	}

	public void Delete<T>(string path) => Call(new RepoRequest { Op = RepoOp.Delete, Path = path });

	public RepoBatch StartBatch() => new();

	public void ExecuteBatch(RepoBatch batch)
	{
		if (batch == null || batch.Requests.Count == 0)
			return;
		Call(new RepoRequest { Op = RepoOp.Batch, Batch = [.. batch.Requests] });
	}

	public Signature[] GetSignatures(SignTransaction transaction)
	{
		var signatures = new List<Signature>();
		foreach (var reference in transaction?.Signatures ?? [])
		{
			if (string.IsNullOrEmpty(reference?.Reference))
				continue;
			var signature = Read<Signature>(reference.Reference);
			if (signature != null)
				signatures.Add(signature);
		}
		return [.. signatures];
	}

	private T[] List<T>(string path) where T : RepoNode
	{
		var nodes = Call(new RepoRequest { Op = RepoOp.List, Path = path }).Nodes;
		if (nodes == null)
			return [];
		var result = new List<T>();
		foreach (var (nodePath, body) in nodes)
		{
			var node = body?.Deserialize<T>(RepoJson.Options);
			if (node == null)
				continue;
			node.NodePath = nodePath;
			result.Add(node);
		}
		return [.. result];
	}

	private RepoReply Call(RepoRequest repoRequest)
	{
		var text = JsonSerializer.Serialize(repoRequest, RepoJson.Options);
		string answer;
		lock (sync)
		{
			if (request == null)
				throw new InvalidOperationException("RpcRepoClient is not connected.");
			if (!request.TrySendFrame(ReplyTimeout, text) || !request.TryReceiveFrameString(ReplyTimeout, out answer))
			{
				// A request socket waiting for a reply takes no new request: start over with a new one.
				try
				{
					requestMonitor.Dispose();
				}
				catch (InvalidOperationException)
				{
				}
				request.Dispose();
				OpenRequestSocket();
				throw new TimeoutException($"The RepoServer did not answer '{repoRequest.Op} {repoRequest.Path}' within {ReplyTimeout.TotalSeconds} s.");
			}
		}
		var reply = JsonSerializer.Deserialize<RepoReply>(answer, RepoJson.Options)
			?? throw new InvalidOperationException("The RepoServer sent an empty reply.");
		if (!reply.Ok)
			throw new InvalidOperationException(reply.Error ?? $"The RepoServer refused '{repoRequest.Op} {repoRequest.Path}'.");
		return reply;
	}

	// Called under the lock with the poller created.
	private void OpenRequestSocket()
	{
		request = new RequestSocket();
		request.Options.Linger = TimeSpan.Zero;
		requestMonitor = StartMonitor(request, (SocketMonitor)RpcMonitor);
		request.Connect(rpcAddress);
	}

	// The monitor must be attached (its pair socket connected) before the socket connects, or the
	// first Connected event is lost.
	private NetMQMonitor StartMonitor(NetMQSocket socket, SocketMonitor target)
	{
		var monitor = new NetMQMonitor(socket, $"inproc://rpcrepoclient-monitor-{Guid.NewGuid():N}", MonitoredEvents);
		var capturedContext = context;
		monitor.Connected += (_, _) => target.Raise(ISocketMonitor.SocketEvent.Connected, capturedContext);
		monitor.Disconnected += (_, _) => target.Raise(ISocketMonitor.SocketEvent.Disconnected, capturedContext);
		monitor.ConnectRetried += (_, _) => target.Raise(ISocketMonitor.SocketEvent.Retried, capturedContext);
		monitor.AttachToPoller(poller);
		return monitor;
	}

	private void OnBroadcast(object sender, NetMQSocketEventArgs e)
	{
		while (e.Socket.TryReceiveFrameString(out var text))
		{
			RepositoryChange change;
			try
			{
				change = JsonSerializer.Deserialize<RepositoryChange>(text, RepoJson.Options);
			}
			catch (JsonException)
			{
				continue;
			}
			if (change == null)
				continue;
			context.PostOrRun(() => SubscriberHandler?.Invoke(change));
		}
	}

	private static void Close(NetMQPoller oldPoller, NetMQMonitor[] monitors, NetMQSocket[] sockets)
	{
		// While the poller runs, the monitors hand it their pair sockets to remove and dispose.
		foreach (var monitor in monitors)
		{
			try
			{
				monitor?.Dispose();
			}
			catch (InvalidOperationException)
			{
			}
		}
		// Let the poller run what the monitors queued before it stops.
		try
		{
			if (oldPoller.IsRunning)
				Task.Factory.StartNew(() => { }, CancellationToken.None, TaskCreationOptions.None, oldPoller).Wait(TimeSpan.FromSeconds(2));
		}
		catch (Exception ex) when (ex is AggregateException or ObjectDisposedException or InvalidOperationException)
		{
		}
		oldPoller.Dispose();
		foreach (var socket in sockets)
			socket?.Dispose();
	}
}
