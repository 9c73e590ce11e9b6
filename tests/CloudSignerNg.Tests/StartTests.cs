/*
 * Checks start-up against the running repository. The tray state follows provider connection and
 * card sync status as a second client changes them. A second launch of the program exits cleanly
 * while the single-instance mutex is held.
 */
using System.Diagnostics;
using Avalonia.Headless.XUnit;
using CloudSigner.DataModel;
using CloudSignerNg.Interfaces;
using CloudSignerNg.Models;
using Microsoft.Extensions.DependencyInjection;

namespace CloudSignerNg.Tests;

public class StartTests
{
	[AvaloniaFact]
	public async Task Start_connects_to_the_started_repository_and_the_tray_follows_its_providers()
	{
		// The seed holds a disconnected provider.
		await TestApp.WaitFor(() => TestApp.Tray.AppState == CloudSignerState.ProviderDisconnected);
		Assert.NotNull(ServicesRegistry.ServiceProvider.GetService<IRepoClientService>());
		Assert.Contains("Offline provider", ServicesRegistry.ServiceProvider.GetService<ICloudSignerContext>()!
			.GetAllProviders().Select(p => p.Name));

		var client = TestApp.Client();
		try
		{
			client.Patch("/providers/2", new { Disconnected = false });
			await TestApp.WaitFor(() => TestApp.Tray.AppState == CloudSignerState.Normal);
			// A card marked SynchronizationIsTooBig raises AttentionRequired, and deleting it
			// returns the tray to Normal.
			var tooBig = TestApp.CreateCard(client, new Card { Label = "Too big", Provider = "/providers/1", SyncStatus = SyncStatus.SynchronizationIsTooBig });
			await TestApp.WaitFor(() => TestApp.Tray.AppState == CloudSignerState.AttentionRequired);
			client.Delete<Card>(tooBig);
			await TestApp.WaitFor(() => TestApp.Tray.AppState == CloudSignerState.Normal);
			// Puts the seed's disconnected provider back, so later tests see the same start state.
			client.Patch("/providers/2", new { Disconnected = true });
			await TestApp.WaitFor(() => TestApp.Tray.AppState == CloudSignerState.ProviderDisconnected);
		}
		finally
		{
			client.Disconnect();
		}
	}

	[Fact]
	public void A_second_start_exits_while_one_instance_runs()
	{
		// Holding the program's named mutex makes the new process act as a second instance; the
		// out value, whether it was newly created, is ignored.
		using var running = new Mutex(true, "Local\\09E92B9F-4A2A-4469-856C-F42D6A70CA9D", out _);
		var second = Process.Start(new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "CloudSignerNg.dll"))
		{
			RedirectStandardError = true
		})!;
		// A 20-second bound on the launch; exit code 0 with empty stderr shows a clean exit rather
		// than a crash.
		Assert.True(second.WaitForExit(20000));
		Assert.Equal(0, second.ExitCode);
		Assert.Empty(second.StandardError.ReadToEnd());
	}
}
