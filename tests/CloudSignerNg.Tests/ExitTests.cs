using System.Diagnostics;
using Avalonia.Headless;
using CloudSignerNg.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using CloudSignerNg.Interfaces;

namespace CloudSignerNg.Tests;

public class ExitTests
{
	private static Process[] RepoServers() => Process.GetProcesses()
		.Where(p => File.Exists($"/proc/{p.Id}/cmdline") &&
			File.ReadAllText($"/proc/{p.Id}/cmdline").Contains(Path.Combine(AppContext.BaseDirectory, "RepoServer.dll")))
		.ToArray();

	/// <summary>
	/// Exit ends the UI loop as well, so this runs last (ExitLastOrderer) and outside it.
	/// </summary>
	[Fact]
	public async Task Exit_shuts_the_repository_down_and_stops_watching_it()
	{
		var session = HeadlessUnitTestSession.GetOrStartForAssembly(typeof(ExitTests).Assembly);
		await session.Dispatch(() => TestApp.WaitFor(() => RepoServers().Length == 1), CancellationToken.None);

		await session.Dispatch(() =>
		{
			var tray = (TrayViewModel)ServicesRegistry.ServiceProvider.GetService<ITrayViewModel>()!;
			tray.ExitCommand.Execute().Subscribe();
		}, CancellationToken.None);

		// The server has ended, and the monitor does not start it again.
		Assert.Empty(RepoServers());
		await Task.Delay(1500);
		Assert.Empty(RepoServers());
	}
}
