// Stand-in for the repository server (RepoServer): the node store. Paths map to JSON objects, all
// guarded by one lock. A stored object is never changed in place (patch stores a merged copy), so
// a batch can be rolled back by restoring the previous map. Every change is handed to the publish
// callback while the lock is held, so publications come out in the order the changes were made.
using System.Text.Json.Nodes;
using CloudSigner.DataModel;
using CloudSigner.RepoClient;

namespace RepoServer;

public sealed class Repository
{
	private readonly object _gate = new();
	private Dictionary<string, JsonObject> _nodes = new(StringComparer.Ordinal);
	private readonly Action<RepositoryChange> _publish;

	public Repository(Action<RepositoryChange> publish)
	{
		_publish = publish;
	}

	/// <summary>Raised after a successful request, once for each node it created (path, copy of the node).</summary>
	public event Action<string, JsonObject> Created;

	/// <summary>Runs action under the store's lock (no change can be in the middle of publishing).</summary>
	public void RunLocked(Action action)
	{
		lock (_gate)
			action();
	}

	/// <summary>Stores a node without publishing (seeding).</summary>
	public void Put(string path, JsonObject node)
	{
		lock (_gate)
			_nodes[Normalize(path)] = node;
	}

	/// <summary>A copy of the node at path, or null.</summary>
	public JsonObject Get(string path)
	{
		lock (_gate)
			return _nodes.TryGetValue(Normalize(path), out var node) ? (JsonObject)node.DeepClone() : null;
	}

	/// <summary>Runs one request (a batch as a whole, all or nothing), publishes its changes and
	/// raises Created. Failures come back as Ok=false with the error text.</summary>
	public RepoReply Handle(RepoRequest request)
	{
		var changes = new List<RepositoryChange>();
		var created = new List<(string Path, JsonObject Node)>();
		RepoReply reply;
		lock (_gate)
		{
			var before = request?.Op == RepoOp.Batch ? new Dictionary<string, JsonObject>(_nodes, StringComparer.Ordinal) : _nodes;
			try
			{
				reply = Apply(request, changes, created);
			}
			catch (Exception e)
			{
				_nodes = before;
				changes.Clear();
				created.Clear();
				reply = new RepoReply { Ok = false, Error = e.Message };
			}
			foreach (var change in changes)
				_publish(change);
		}
		foreach (var (path, node) in created)
			Created?.Invoke(path, node);
		return reply;
	}

	private RepoReply Apply(RepoRequest request, List<RepositoryChange> changes, List<(string, JsonObject)> created)
	{
		if (request == null)
			throw new InvalidOperationException("empty request");
		if (request.Op == RepoOp.Batch)
		{
			foreach (var item in request.Batch ?? [])
			{
				if (item?.Op is RepoOp.Batch or RepoOp.Shutdown)
					throw new InvalidOperationException($"'{item.Op}' is not allowed inside a batch");
				try
				{
					Apply(item, changes, created);
				}
				catch (Exception e)
				{
					throw new InvalidOperationException($"batch {item?.Op} {item?.Path}: {e.Message}");
				}
			}
			return Ok();
		}
		var path = Normalize(request.Path);
		var below = path == "/" ? "/" : path + "/";
		switch (request.Op)
		{
			case RepoOp.Read:
				return new RepoReply { Ok = true, Body = _nodes.TryGetValue(path, out var found) ? (JsonObject)found.DeepClone() : null };

			case RepoOp.Exists:
				return new RepoReply { Ok = true, Exists = _nodes.ContainsKey(path) || _nodes.Keys.Any(k => k.StartsWith(below, StringComparison.Ordinal)) };

			case RepoOp.NewId:
			{
				long max = 0;
				foreach (var key in _nodes.Keys)
				{
					if (!key.StartsWith(below, StringComparison.Ordinal))
						continue;
					var name = key[below.Length..].Split('/')[0];
					if (name.Length > 0 && name.All(char.IsAsciiDigit) && long.TryParse(name, out var number))
						max = Math.Max(max, number);
				}
				return new RepoReply { Ok = true, Id = (max + 1).ToString() };
			}

			case RepoOp.Create:
				if (_nodes.ContainsKey(path))
					throw new InvalidOperationException($"node exists: {path}");
				_nodes[path] = BodyOf(request);
				changes.Add(new RepositoryChange { Subject = path, TypeOfChange = ChangeType.Create });
				created.Add((path, (JsonObject)_nodes[path].DeepClone()));
				return Ok();

			case RepoOp.Update:
				if (!_nodes.ContainsKey(path))
					throw new InvalidOperationException($"no node at {path}");
				_nodes[path] = BodyOf(request);
				changes.Add(new RepositoryChange { Subject = path, TypeOfChange = ChangeType.Update });
				return Ok();

			case RepoOp.Patch:
			{
				if (!_nodes.TryGetValue(path, out var old))
					throw new InvalidOperationException($"no node at {path}");
				var merged = (JsonObject)old.DeepClone();
				foreach (var (name, value) in BodyOf(request))
					merged[name] = value?.DeepClone();
				_nodes[path] = merged;
				changes.Add(new RepositoryChange { Subject = path, TypeOfChange = ChangeType.Update });
				return Ok();
			}

			case RepoOp.Delete:
			{
				var removed = _nodes.Keys
					.Where(k => k == path || k.StartsWith(below, StringComparison.Ordinal))
					.OrderBy(k => k, StringComparer.Ordinal)
					.ToList();
				foreach (var key in removed)
				{
					_nodes.Remove(key);
					changes.Add(new RepositoryChange { Subject = key, TypeOfChange = ChangeType.Remove });
				}
				return Ok();
			}

			case RepoOp.List:
			{
				var children = new Dictionary<string, JsonObject>(StringComparer.Ordinal);
				foreach (var (key, node) in _nodes.OrderBy(p => p.Key, StringComparer.Ordinal))
				{
					if (key.StartsWith(below, StringComparison.Ordinal) && key.Length > below.Length && !key[below.Length..].Contains('/'))
						children[key] = (JsonObject)node.DeepClone();
				}
				return new RepoReply { Ok = true, Nodes = children };
			}

			default:
				throw new InvalidOperationException($"unknown op '{request.Op}'");
		}
	}

	private static RepoReply Ok() => new() { Ok = true };

	private static JsonObject BodyOf(RepoRequest request) =>
		(JsonObject)(request.Body ?? throw new InvalidOperationException($"'{request.Op}' needs a body")).DeepClone();

	/// <summary>Leading slash added, trailing slashes dropped; an empty path is an error.</summary>
	public static string Normalize(string path)
	{
		if (string.IsNullOrWhiteSpace(path))
			throw new InvalidOperationException("path required");
		path = path.Trim();
		if (!path.StartsWith('/'))
			path = "/" + path;
		path = path.TrimEnd('/');
		return path.Length == 0 ? "/" : path;
	}
}
