// Stand-in for the vendor library CloudSigner.RepoClient: the wire format between the client and
// the RepoServer stand-in. One JSON request frame, one JSON reply frame; changes are published as
// one JSON RepositoryChange frame each.
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace CloudSigner.RepoClient;

public static class RepoOp
{
	public const string Read = "read";
	public const string Exists = "exists";
	public const string NewId = "newid";
	public const string Create = "create";
	public const string Update = "update";
	public const string Patch = "patch";
	public const string Delete = "delete";
	public const string List = "list";
	public const string Batch = "batch";
	public const string Shutdown = "shutdown";
}

public class RepoRequest
{
	public string Op { get; set; } = "";
	public string Path { get; set; } = "";
	public JsonObject Body { get; set; }
	public List<RepoRequest> Batch { get; set; }
}

public class RepoReply
{
	public bool Ok { get; set; }
	public string Error { get; set; }
	public JsonObject Body { get; set; }
	public bool Exists { get; set; }
	public string Id { get; set; }
	/// <summary>Listed children: path to node.</summary>
	public Dictionary<string, JsonObject> Nodes { get; set; }
}

public static class RepoJson
{
	public static readonly JsonSerializerOptions Options = new()
	{
		Converters = { new JsonStringEnumConverter() },
		DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
	};
}
