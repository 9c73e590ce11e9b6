// Stand-in for the vendor library CloudSigner.RepoClient: joins repository paths.
namespace CloudSigner.RepoClient;

public static class RepoPath
{
	/// <summary>"/cards" + "7" gives "/cards/7"; repeated slashes are folded into one.</summary>
	public static string Combine(string basePath, string name)
	{
		var joined = (basePath ?? "") + "/" + (name ?? "");
		var parts = joined.Split('/', StringSplitOptions.RemoveEmptyEntries);
		var path = string.Join('/', parts);
		return joined.StartsWith('/') ? "/" + path : path;
	}
}
