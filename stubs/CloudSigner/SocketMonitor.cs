// Stand-in for the vendor library CloudSigner.RepoClient: connection events of the client's sockets.
namespace CloudSigner.RepoClient;

public interface ISocketMonitor
{
	public enum SocketEvent { Connected, Disconnected, Retried }

	event Action<SocketEvent> SocketEventHandler;
}

/// <summary>Raises a socket's events, on the given context when there is one.</summary>
internal sealed class SocketMonitor : ISocketMonitor
{
	public event Action<ISocketMonitor.SocketEvent> SocketEventHandler;

	internal void Raise(ISocketMonitor.SocketEvent socketEvent, SynchronizationContext context) =>
		context.PostOrRun(() => SocketEventHandler?.Invoke(socketEvent));
}

internal static class ContextExtensions
{
	/// <summary>Runs the action on the context when there is one, else here.</summary>
	internal static void PostOrRun(this SynchronizationContext context, Action action)
	{
		if (context != null)
			context.Post(_ => action(), null);
		else
			action();
	}
}
