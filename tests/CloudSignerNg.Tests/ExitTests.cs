using Avalonia.Headless;
using CloudSignerNg.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using CloudSignerNg.Interfaces;

namespace CloudSignerNg.Tests;

public class ExitTests
{
	/// <summary>
	/// Exit ends the UI loop as well, so this runs last (ExitLastOrderer) and outside it.
	/// </summary>
	[Fact]
	public async Task Exit_shuts_the_repository_down_and_stops_watching_it()
	{
		var session = HeadlessUnitTestSession.GetOrStartForAssembly(typeof(ExitTests).Assembly);
		await session.Dispatch(() => TestApp.WaitFor(() => TestApp.RepoServers().Length == 1), CancellationToken.None);

		await session.Dispatch(() =>
		{
			var tray = (TrayViewModel)ServicesRegistry.ServiceProvider.GetService<ITrayViewModel>()!;
			tray.ExitCommand.Execute().Subscribe();
		}, CancellationToken.None);

		// The server has ended, and the monitor does not start it again.
		Assert.Empty(TestApp.RepoServers());
		await Task.Delay(1500, TestContext.Current.CancellationToken);
		Assert.Empty(TestApp.RepoServers());
	}
}
