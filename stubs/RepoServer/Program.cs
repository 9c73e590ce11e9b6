// Stand-in for the repository server (RepoServer): entry point. `RepoServer sign ...` is the
// PKCS#11 side asking for a signature; anything else runs the server.
namespace RepoServer;

public static class Program
{
	public static int Main(string[] args) =>
		args.Length > 0 && args[0] == "sign" ? SignCommand.Run(args[1..]) : Server.Run(args);
}
