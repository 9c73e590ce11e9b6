// Stand-in for the vendor library CloudSigner.RepoClient: where the RepoServer's sockets are,
// read from RepoConfig.json beside the assemblies.
using System.Text.Json;

namespace CloudSigner.RepoClient;

public class RepoConfig
{
	private const string DefaultRpcAddress = "tcp://127.0.0.1:27510";
	private const string DefaultBroadcastAddress = "tcp://127.0.0.1:27511";

	public string TcpRpcAddress { get; private set; } = DefaultRpcAddress;
	public string TcpBroadcastAddress { get; private set; } = DefaultBroadcastAddress;

	public void Load()
	{
		TcpRpcAddress = DefaultRpcAddress;
		TcpBroadcastAddress = DefaultBroadcastAddress;
		var file = Path.Combine(AppContext.BaseDirectory, "RepoConfig.json");
		if (!File.Exists(file))
			return;
		using var document = JsonDocument.Parse(File.ReadAllText(file));
		if (document.RootElement.ValueKind != JsonValueKind.Object)
			return;
		TcpRpcAddress = ReadString(document.RootElement, nameof(TcpRpcAddress)) ?? DefaultRpcAddress;
		TcpBroadcastAddress = ReadString(document.RootElement, nameof(TcpBroadcastAddress)) ?? DefaultBroadcastAddress;
	}

	private static string ReadString(JsonElement root, string name)
	{
		foreach (var property in root.EnumerateObject())
		{
			if (string.Equals(property.Name, name, StringComparison.OrdinalIgnoreCase)
				&& property.Value.ValueKind == JsonValueKind.String
				&& !string.IsNullOrWhiteSpace(property.Value.GetString()))
				return property.Value.GetString();
		}
		return null;
	}
}
