/*
 * Ties an Avalonia app to a card repository service through the shared ICloudSignerContext from
 * ServicesRegistry. At startup it reads command-line flags and sets culture and themes before any
 * GUI loads. If a configuration is registered, it loads it and starts a RepoMonitor. The first
 * Started event creates and connects one RpcRepoClient, whose socket and change events are passed
 * on to the context and main model. A 250 ms dispatcher timer polls the context, and on exit the
 * service is stopped in a fixed order.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using CloudSigner.Configuration;
using CloudSigner.RepoClient;
using CloudSignerNg.Interfaces;
using CloudSignerNg.Util;
using Microsoft.Extensions.DependencyInjection;
using NLog;
using System;
using System.IO;
using System.Linq;

namespace CloudSignerNg;

public class App : Application
{
    /// <summary>
    /// Tick period in milliseconds, so 250 gives four OnTimer calls per second.
    /// </summary>
    public const int RefreshTime = 250; // 250 ms

    private static readonly NLog.Logger Logger = LogManager.GetCurrentClassLogger();

    private readonly DispatcherTimer _timer = new();
    private readonly RepoConfig _repoConfig = new();
    /// <summary>
    /// Stays null when no ICloudSignerConfig is registered, which is why Lifetime_Exit uses
    /// null-conditional calls.
    /// </summary>
    private RepoMonitor _repoMonitor;
    /// <summary>
    /// Created lazily by RepositoryStarted on the first Started event and reused after that.
    /// </summary>
    private RpcRepoClient _client;

    public App()
    {
        // GetService returns null if no ITrayViewModel is registered, which leaves the DataContext
        // unset.
        DataContext = ServicesRegistry.ServiceProvider.GetService<ITrayViewModel>();
        _timer.Interval = TimeSpan.FromMilliseconds(RefreshTime);
        _timer.Tick += Timer_Tick;
        // The timer starts in the constructor, so ticks can arrive before framework initialization
        // has loaded the config.
        _timer.Start();

        WindowsUtil.SetupProcessShutdownParameters();
    }

    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    /// <summary>
    /// Framework initialization completed; Setup after 
    /// </summary>
    public override void OnFrameworkInitializationCompleted()
    {
        var args = Environment.GetCommandLineArgs();

        // Set culture prior to loading any GUI
        var i18DevMode = args.FirstOrDefault(v => v.Contains("--i18-dev"));
        // Flags match by substring, so any argument containing "--i18-dev" turns on dev mode, not
        // only an exact match.
        if (i18DevMode != null)
            Localizer.Localizer.Instance.I18DevMode = true;

        Localizer.Localizer.Instance.LoadConfiguredCulture();
        ThemeSelector.ThemeSelector.InitializeThemes();
        ThemeSelector.ThemeSelector.SelectConfiguredTheme();
        
        // With a flag containing "--debug", NLog's internal diagnostics go to nlog-internal.txt.
        var debug = args.FirstOrDefault(v => v.Contains("--debug"));
        if (debug != null)
        {
            NLog.Common.InternalLogger.LogFile = "nlog-internal.txt";
            NLog.Common.InternalLogger.LogWriter = new StringWriter();
        }
        
        var conf = ServicesRegistry.ServiceProvider.GetService<ICloudSignerConfig>();
        // Without a config no monitor exists, so no Started event arrives and the RPC client is
        // never created.
        if (conf == null)
        {
            Logger.Error("No provider available: ICloudSignerConfig!");
        }
        else
        {
            // The config is loaded before RepoMonitor is built from it.
            conf.Load();
            _repoMonitor = new RepoMonitor(conf);
            // The handler is attached before Start so that an early Started or Failure event is
            // not lost.
            _repoMonitor.RepoEventHandler += RepoRunner_RepoEventHandler;
            _repoMonitor.Start();
        }

        // Exit is hooked only when the lifetime is controllable, so the cleanup in Lifetime_Exit
        // runs only in that case.
        if (ApplicationLifetime is IControlledApplicationLifetime lifetime)
        {
            lifetime.Exit += Lifetime_Exit;
        }

        Logger.Debug("Framework initialization completed");
        base.OnFrameworkInitializationCompleted();
    }

    private void Lifetime_Exit(object sender, ControlledApplicationLifetimeExitEventArgs e)
    {
        _repoMonitor?.PrepareToStop();
        try
        {
            // Shutdown asks the server to stop. Any exception is caught so that Stop and
            // Disconnect still run.
            _client?.Shutdown();
        }
        catch (Exception ex)
        {
            Logger.Warn(ex, "Unable to call shutdown method on RepoServer");
        }
        _repoMonitor?.Stop();
        _client?.Disconnect();
    }

    /// <summary>
    /// Exceptions are caught and logged here, so a failing sync is reported and the next tick
    /// retries it.
    /// </summary>
    private void Timer_Tick(object sender, EventArgs e)
    {
        try
        {
            var ctx = ServicesRegistry.ServiceProvider.GetService<ICloudSignerContext>();
            ctx?.OnTimer();
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "Error when synchronizing card content!");
        }
    }
    
    /// <summary>
    /// Only Started and Failure change state. Any other event value is only logged.
    /// </summary>
    private void RepoRunner_RepoEventHandler(RepoMonitor.RepoEvent e)
    {
        Logger.Debug($"Repository event: {e}");

        var ctx = ServicesRegistry.ServiceProvider.GetService<ICloudSignerContext>();

        switch (e)
        {
            case RepoMonitor.RepoEvent.Started:
                // The client is set up before the context is marked as started.
                RepositoryStarted();
                ctx?.SetRepositoryStarted(true);
                break;
            case RepoMonitor.RepoEvent.Failure:
                ctx?.SetRepositoryStarted(false);
                break;
        }
    }
    
    private void RepositoryStarted()
    {
        // This guard ensures one client per app run. Later Started events, such as after a
        // Failure, do not reconnect.
        if (_client == null)
        {
            _repoConfig.Load();
            _client = new RpcRepoClient();
            Logger.Info("RPC address: " + _repoConfig.TcpRpcAddress);
            Logger.Info("Subscriber address: " + _repoConfig.TcpBroadcastAddress);
            _client.Initialize(_repoConfig.TcpRpcAddress, _repoConfig.TcpBroadcastAddress);
            // Either monitor may be null, so each handler is attached only when its monitor
            // exists.
            if (_client.RpcMonitor != null)
                _client.RpcMonitor.SocketEventHandler += RpcMonitor_SocketEventHandler;
            if (_client.SubscriberMonitor != null)
                _client.SubscriberMonitor.SocketEventHandler += SubscriberMonitor_SocketEventHandler;
            _client.SubscriberHandler += Client_SubscriberHandler;
            // Connect is called last, after all handlers are attached, so early socket events
            // reach them.
            _client.Connect();
        }
    }
    
    private void Client_SubscriberHandler(CloudSigner.DataModel.RepositoryChange change)
    {
        Logger.Info($"Repository change detected, {change.TypeOfChange}: {change.Subject}");

        // Recalculate state of card, if possible
        try
        {
            var ctx = ServicesRegistry.ServiceProvider.GetService<ICloudSignerContext>();
            ctx?.OnRepositoryChange(change);
        }
        catch (Exception e)
        {
            Logger.Error(e, "Error when processing repository change!");
        }
    }

    /// <summary>
    /// On Connected, the context is marked connected and given the client, then the main model is
    /// told. Retried counts as not connected.
    /// </summary>
    private void RpcMonitor_SocketEventHandler(ISocketMonitor.SocketEvent e)
    {
        try
        {
            var ctx = ServicesRegistry.ServiceProvider.GetService<ICloudSignerContext>();
            switch (e)
            {
                case ISocketMonitor.SocketEvent.Connected:
                    ctx?.SetConnected(true);
                    Logger.Debug("RPC socket connected");
                    if (_client != null)
                    {
                        ctx?.SetRepoClient(_client);
                    }
                    var mainModel = ServicesRegistry.ServiceProvider.GetService<IMainModel>();
                    mainModel?.OnConnected();
                    break;
                case ISocketMonitor.SocketEvent.Disconnected:
                    ctx?.SetConnected(false);
                    Logger.Debug("RPC socket disconnected");
                    break;
                case ISocketMonitor.SocketEvent.Retried:
                    ctx?.SetConnected(false);
                    Logger.Debug("RPC socket connection retried");
                    break;
            }
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "Error when RPC socket event");
        }
    }

    /// <summary>
    /// Subscriber socket events are only logged and never change the connected state.
    /// </summary>
    private void SubscriberMonitor_SocketEventHandler(ISocketMonitor.SocketEvent e)
    {
        try
        {
            switch (e)
            {
                case ISocketMonitor.SocketEvent.Connected:
                    Logger.Debug("Subscriber socket connected");
                    break;
                case ISocketMonitor.SocketEvent.Disconnected:
                    Logger.Debug("Subscriber socket disconnected");
                    break;
                case ISocketMonitor.SocketEvent.Retried:
                    Logger.Debug("Subscriber socket connection retried");
                    break;
            }
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "Error when subscriber socket event");
        }
    }
}
