/*
 * Builds one application-wide dependency container in a static constructor and exposes it through
 * a public static field. Singleton registrations hand out one shared instance for the whole run.
 * Transient ones produce a new object on every resolve. Page view models are registered under
 * IPageViewModel with string keys, so a page is resolved by its name. A page's lifetime decides
 * whether its state survives between visits.
 */
using CloudSigner.Configuration;
using CloudSignerNg.Interfaces;
using CloudSignerNg.Services;
using CloudSignerNg.ViewModels;
using Easy.MessageHub;
using Microsoft.Extensions.DependencyInjection;

namespace CloudSignerNg;

internal class ServicesRegistry
{

    /// <summary>
    /// Set once by the static constructor, which runs before any access to this field.
    /// </summary>
    public static ServiceProvider ServiceProvider;

    static ServicesRegistry()
    {
        var serviceCollection = new ServiceCollection();

        ViewServices(serviceCollection);

        // Registrations added after this point would not be seen, because the provider is built
        // from the collection as it stands here.
        ServiceProvider = serviceCollection.BuildServiceProvider();
    }

    private static void ViewServices(IServiceCollection services)
    {
        services.AddSingleton<ICloudSignerConfig, CloudSignerConfig>();
        services.AddSingleton<INavigation, NavigationService>();
        services.AddSingleton<IRepoChangedNotification, RepoChangedNotificationService>();
        services.AddSingleton<ICacheService, CacheService>();
        services.AddSingleton<ITrayViewModel, TrayViewModel>();
        services.AddSingleton<ICloudSignerContext, CloudSignerContext>();
        services.AddSingleton<IMessageHub, MessageHub>();
        services.AddSingleton<IMainModel, MainWindowViewModel>();
        services.AddSingleton<IRepoClientService, RepoClientService>();
        // Transient, so each signing window gets a fresh view model.
        services.AddTransient<ISignTransactionWindowViewModel, SignTransactionWindowViewModel>();
        // The test window's view model gets an empty card.
        services.AddTransient<CloudSigner.DataModel.Card>();
        // view models
        services.AddKeyedTransient<IPageViewModel, AboutViewModel>("About");
        // Keyed singleton: every lookup of "Configuration" returns the same instance, so its state
        // persists. About, Certificates and Keys are transient and start fresh on each lookup.
        services.AddKeyedSingleton<IPageViewModel, ConfigurationViewModel>("Configuration");
        services.AddKeyedTransient<IPageViewModel, CertificatesViewModel>("Certificates");
        services.AddKeyedTransient<IPageViewModel, KeysViewModel>("Keys");
        services.AddKeyedSingleton<IPageViewModel, AddNewCardViewModel>("AddNewCard");
        services.AddKeyedSingleton<IPageViewModel, CardViewModel>("Card");
        services.AddKeyedSingleton<IPageViewModel, SynchronizeCardViewModel>("SynchronizeCard");
    }
}
