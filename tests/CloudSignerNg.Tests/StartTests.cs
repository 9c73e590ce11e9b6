using Avalonia.Headless.XUnit;
using CloudSigner.DataModel;
using CloudSignerNg.Interfaces;
using CloudSignerNg.Models;
using Microsoft.Extensions.DependencyInjection;

namespace CloudSignerNg.Tests;

public class StartTests
{
	private static ITrayViewModel Tray => ServicesRegistry.ServiceProvider.GetService<ITrayViewModel>()!;

	[AvaloniaFact]
	public async Task Start_connects_to_the_started_repository_and_the_tray_follows_its_providers()
	{
		// The seed holds a disconnected provider.
		await TestApp.WaitFor(() => Tray.AppState == CloudSignerState.ProviderDisconnected);
		Assert.Contains("Offline provider", ServicesRegistry.ServiceProvider.GetService<ICloudSignerContext>()!
			.GetAllProviders().Select(p => p.Name));

		var client = TestApp.Client();
		try
		{
			client.Patch("/providers/2", new { Disconnected = false });
			await TestApp.WaitFor(() => Tray.AppState == CloudSignerState.Normal);
			client.Patch("/providers/2", new { Disconnected = true });
			await TestApp.WaitFor(() => Tray.AppState == CloudSignerState.ProviderDisconnected);
		}
		finally
		{
			client.Disconnect();
		}
	}
}
