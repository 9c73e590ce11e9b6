// Stand-in for the vendor library CloudSigner.RepoClient: changes collected to be sent to the
// RepoServer in one request.
using System.Text.Json;
using System.Text.Json.Nodes;

namespace CloudSigner.RepoClient;

public class RepoBatch
{
	internal List<RepoRequest> Requests { get; } = [];

	public void AppendCreate(string path, object node) => Append(RepoOp.Create, path, node);

	public void AppendUpdate(string path, object node) => Append(RepoOp.Update, path, node);

	public void AppendDelete(string path, object node) => Append(RepoOp.Delete, path, node);

	private void Append(string op, string path, object node)
	{
		Requests.Add(new RepoRequest { Op = op, Path = path, Body = ToJson(node) });
	}

	internal static JsonObject ToJson(object node) =>
		node == null ? null : JsonSerializer.SerializeToNode(node, node.GetType(), RepoJson.Options)?.AsObject();
}
