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

	internal void Raise(ISocketMonitor.SocketEvent socketEvent, SynchronizationContext context)
	{
		if (context != null)
			context.Post(_ => SocketEventHandler?.Invoke(socketEvent), null);
		else
			SocketEventHandler?.Invoke(socketEvent);
	}
}
