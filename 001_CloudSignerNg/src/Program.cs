/*
 * Starts the desktop app only when no other instance in the same session holds the named mutex. It
 * then loads the configuration through the service container and runs Avalonia, which keeps
 * running until something explicitly asks it to shut down.
 */
using System;
using System.Threading;
using Avalonia;
using Avalonia.Controls;
using Microsoft.Extensions.DependencyInjection;
using NLog;
using ReactiveUI.Avalonia;

namespace CloudSignerNg;

internal class Program
{
    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
    /// <summary>
    /// The "Local\\" prefix limits the named mutex to the current user session.
    /// </summary>
    private const string AppName = "Local\\09E92B9F-4A2A-4469-856C-F42D6A70CA9D";
    /// <summary>
    /// Held in a static field so the mutex stays referenced while the app runs.
    /// </summary>
    private static Mutex _mutex;

    [STAThread]
    public static void Main(string[] args)
    {
        _mutex = new Mutex(true, AppName, out var createdNew);

        // A second instance exits silently, without a window or a log entry.
        if (!createdNew)
            return;

        try
        {
            // This first access to ServicesRegistry runs its static constructor, which builds the
            // whole container.
            var config = ServicesRegistry.ServiceProvider.GetService<CloudSigner.Configuration.ICloudSignerConfig>();
            config?.Load();
        }
        catch (Exception e)
        {
            // A failed load is only logged, and startup continues.
            Logger.Error("Error when loading the configuration!", e);
        }

        BuildAvaloniaApp()
            .StartWithClassicDesktopLifetime(args, ShutdownMode.OnExplicitShutdown);
    }


    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .LogToTrace(Avalonia.Logging.LogEventLevel.Warning)
            .UseReactiveUI(_ => { });
}
