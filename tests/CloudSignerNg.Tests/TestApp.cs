using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless;
using Avalonia.Threading;
using System.Diagnostics;
using System.Reflection;
using CloudSigner.RepoClient;
using CloudSignerNg.Interfaces;
using CloudSignerNg.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using CloudSignerNg.Tests;

[assembly: AvaloniaTestApplication(typeof(TestApp))]
[assembly: AvaloniaTestIsolation(AvaloniaTestIsolationLevel.PerAssembly)]
[assembly: CollectionBehavior(DisableTestParallelization = true)]
[assembly: TestCollectionOrderer(typeof(ExitLastOrderer))]

namespace CloudSignerNg.Tests;

/// <summary>
/// The whole program, headless: App starts the RepoServer stand-in from the test folder
/// (RepoConfig.json there picks the test ports) and the settings go to a folder of the test run.
/// </summary>
public static class TestApp
{
	public static readonly ClassicDesktopStyleApplicationLifetime Lifetime = new() { ShutdownMode = ShutdownMode.OnExplicitShutdown };

	public static AppBuilder BuildAvaloniaApp()
	{
		// A server left by an aborted run would hold the ports.
		foreach (var server in RepoServers())
			server.Kill();
		var home = Directory.CreateTempSubdirectory("cloudsigner-tests").FullName;
		Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", home);
		var builder = Program.BuildAvaloniaApp()
			.UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = true });
		// The session sets the application up itself; the lifetime is handed in as SetupWithLifetime does.
		typeof(AppBuilder).GetFields(BindingFlags.NonPublic | BindingFlags.Instance)
			.First(f => f.FieldType == typeof(IApplicationLifetime)).SetValue(builder, Lifetime);
		return builder;
	}

	public static MainWindowViewModel Main => (MainWindowViewModel)ServicesRegistry.ServiceProvider.GetService<IMainModel>()!;
	public static ICloudSignerContext Context => ServicesRegistry.ServiceProvider.GetService<ICloudSignerContext>()!;
	internal static ITrayViewModel Tray => ServicesRegistry.ServiceProvider.GetService<ITrayViewModel>()!;

	/// <summary>The RepoServer processes started from this folder.</summary>
	public static Process[] RepoServers() => Process.GetProcesses()
		.Where(p => File.Exists($"/proc/{p.Id}/cmdline") &&
			File.ReadAllText($"/proc/{p.Id}/cmdline").Contains(Path.Combine(AppContext.BaseDirectory, "RepoServer.dll")))
		.ToArray();

	/// <summary>Runs the UI loop (timers, posted events) until the condition holds.</summary>
	public static async Task WaitFor(Func<bool> condition, int seconds = 20)
	{
		var end = DateTime.UtcNow.AddSeconds(seconds);
		while (!condition())
		{
			Assert.True(DateTime.UtcNow < end, "timed out waiting");
			Dispatcher.UIThread.RunJobs();
			await Task.Delay(50);
		}
	}

	/// <summary>Lets the program take in the repository changes still queued.</summary>
	public static Task Settle()
	{
		var end = DateTime.UtcNow.AddSeconds(1);
		return WaitFor(() => DateTime.UtcNow > end);
	}

	public static void RunJobs() => Dispatcher.UIThread.RunJobs();

	/// <summary>Waits until the program has connected and read the providers.</summary>
	public static Task Connected() => WaitFor(() => Context.GetAllProviders().Length > 0);

	/// <summary>Writes the card as a new node of /cards; returns its path.</summary>
	public static string CreateCard(RpcRepoClient client, CloudSigner.DataModel.Card card)
	{
		var path = "/cards/" + client.GetNewNodeId("/cards");
		client.Create(path, card);
		return path;
	}

	/// <summary>The paths of the nodes created from now on whose path holds the given part.</summary>
	public static List<string> Created(RpcRepoClient client, string part)
	{
		var created = new List<string>();
		client.SubscriberHandler += change =>
		{
			if (change.TypeOfChange == CloudSigner.DataModel.ChangeType.Create && change.Subject.Contains(part))
				created.Add(change.Subject);
		};
		return created;
	}

	/// <summary>A second client to the same repository, as the other programs on the machine are.</summary>
	public static RpcRepoClient Client()
	{
		var config = new RepoConfig();
		config.Load();
		var client = new RpcRepoClient();
		client.Initialize(config.TcpRpcAddress, config.TcpBroadcastAddress);
		client.Connect();
		return client;
	}
}

/// <summary>Exit shuts the repository down, so its collection runs last.</summary>
public class ExitLastOrderer : Xunit.v3.ITestCollectionOrderer
{
	public IReadOnlyCollection<TTestCollection> OrderTestCollections<TTestCollection>(IReadOnlyCollection<TTestCollection> testCollections)
		where TTestCollection : notnull, Xunit.Sdk.ITestCollection =>
		testCollections.OrderBy(c => c.TestCollectionDisplayName.Contains("Exit")).ToList();
}
