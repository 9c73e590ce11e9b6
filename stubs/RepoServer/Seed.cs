// Stand-in for the repository server (RepoServer): the first tree, read from a seed file.
//
// Seed format (JSON; comments and trailing commas allowed):
//   {
//     "AcceptedOtt": "123456",                    one-time code the provider stand-in accepts
//     "Providers": { "<id>": { "Name": "...", "Value": "...", "MaxHashCount": 2,
//                              "Disconnected": false, "NeedsSynchronization": false } },
//     "Readers":   { "<id>": { "Card": "" } },
//     "Cards":     { "<id>": { ...Card JSON... } }
//   }
// Each entry becomes the node /providers/<id>, /readers/<id> or /cards/<id>, stored as written.
// All sections are optional; AcceptedOtt defaults to "123456".
using System.Text.Json;
using System.Text.Json.Nodes;

namespace RepoServer;

public static class Seed
{
	private static readonly (string Section, string Collection)[] Sections =
	[
		("Providers", "/providers"),
		("Readers", "/readers"),
		("Cards", "/cards"),
	];

	/// <summary>Loads the seed into the repository and returns the accepted one-time code.</summary>
	public static string Load(string file, Repository repository)
	{
		var options = new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true };
		var root = JsonNode.Parse(File.ReadAllText(file), documentOptions: options) as JsonObject
			?? throw new InvalidDataException($"{file}: the seed must be a JSON object");

		foreach (var (section, collection) in Sections)
		{
			if (root[section] is null)
				continue;
			if (root[section] is not JsonObject entries)
				throw new InvalidDataException($"{file}: '{section}' must be an object of id to node");
			foreach (var (id, node) in entries)
			{
				if (node is not JsonObject body)
					throw new InvalidDataException($"{file}: '{section}.{id}' must be an object");
				repository.Put($"{collection}/{id}", (JsonObject)body.DeepClone());
			}
		}

		return root["AcceptedOtt"] is JsonValue code ? code.ToString() : "123456";
	}
}
