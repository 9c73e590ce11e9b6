/*
 * Lists one certificate entry per key of the selected card and marks one of them as selected.
 * Update rebuilds the list, then selects the certificate whose id the cache service stored for the
 * main model's selected card, or the first entry when nothing matches. OnCertificateSelected sets
 * each entry's Selected flag and the Selected property together. The commands show the selected
 * certificate or, given a key id, record that key as selected in the cache and switch to the
 * "Keys" view.
 */
using System;
using System.Reactive;
using CloudSigner.DataModel;
using CloudSignerNg.Interfaces;
using CloudSignerNg.Localizer;
using CloudSignerNg.Models;
using CloudSignerNg.Util;
using Microsoft.Extensions.DependencyInjection;
using NLog;
using ReactiveUI;

namespace CloudSignerNg.ViewModels;

public class CertificatesViewModel : ViewModelBase, ICertificatesViewModel
{
    private static readonly NLog.Logger Logger = LogManager.GetCurrentClassLogger();
    private System.Collections.ObjectModel.ObservableCollection<CertificateViewModel> _certificates =
        new System.Collections.ObjectModel.ObservableCollection<CertificateViewModel>();

    private CertificateViewModel? _selected;

    public CertificatesViewModel()
    {
        // Does nothing when no certificate is selected.
        ShowCertificateCommand = ReactiveCommand.Create(() => { Selected?.ShowCertificate(); });
        NavigateKeyCommand     = ReactiveCommand.Create<string>(NavigateKey);
    }

    public System.Collections.ObjectModel.ObservableCollection<CertificateViewModel> Certificates
    {
        get => _certificates;
        set => this.RaiseAndSetIfChanged(ref _certificates, value);
    }

    public CertificateViewModel? Selected
    {
        get => _selected;
        set => this.RaiseAndSetIfChanged(ref _selected, value);
    }

    /// <summary>
    /// Any exception is logged and swallowed, leaving whatever was assigned before it. The cache
    /// lookup uses the main model's selected card, not the argument.
    /// </summary>
    public void Update(ICarouselCardViewModel cardModel)
    {
        try
        {
            var certs = new System.Collections.ObjectModel.ObservableCollection<CertificateViewModel>();
            // With no keys the list is emptied, and with no new certificates nothing is selected.
            if (cardModel.Card.Keys is not null)
            {
                // 1. Load signature certificates
                foreach (var key in cardModel.Card.Keys)
                {
                    certs.Add(new CertificateViewModel(key));
                }
            }
            // Assigned before the cache lookup, because FindSelectedCertificateByCache searches
            // the Certificates property.
            Certificates = certs;

            if (certs.Count > 0)
            {
                // 2. Load previously cached selected certificate
                var foundCert = FindSelectedCertificateByCache();

                // 2.1. Apply selected
                OnCertificateSelected(foundCert ?? certs[0]);
            }
            else
            {
                Selected = null;
            }
        }
        catch(Exception ex)
        {
            Logger.Error(ex, "On update certificates");
        }
    }

    /// <summary>
    /// Returns null when the main model, selection or cache service is missing, when the stored id
    /// is empty, or when no entry has that id.
    /// </summary>
    private CertificateViewModel? FindSelectedCertificateByCache()
    {
        var selectedCard = ServicesRegistry.ServiceProvider.GetService<IMainModel>()?.GetSelectedCard();
        if (selectedCard is not null)
        {
            var selectedCertificateId = ServicesRegistry.ServiceProvider.GetService<ICacheService>()?.GetSelectedCertificateId(selectedCard.Card.NodePath);
            if (string.IsNullOrEmpty(selectedCertificateId))
            {
                return null;
            }

            foreach (var cert in Certificates)
            {
                if (cert.CertificateId.CompareTo(selectedCertificateId) == 0)
                {
                    return cert;
                }
            }
        }
        return null;
    }

    /// <summary>
    /// If the given model is not in the list, every entry is unflagged but Selected keeps its
    /// previous value.
    /// </summary>
    public void OnCertificateSelected(ICertificateViewModel certificateModel)
    {
        foreach (var vm in Certificates)
        {
            vm.Selected = vm == certificateModel;
            if (vm == certificateModel)
            {
                Selected = vm;
            }
        }
    }

    public void Clear()
    {
        Certificates = new System.Collections.ObjectModel.ObservableCollection<CertificateViewModel>();
        // Selected becomes a new empty CertificateViewModel instance rather than null.
        Selected     = new CertificateViewModel();
    }

    public void OnCardSelected(ICarouselCardViewModel cardModel)
    {
        Update(cardModel);
    }

    public void OnKeySelected(IKeyViewModel keyModel)
    {
        Logger.Warn("Not implemented handler: OnKeySelected");
    }

    /// <summary>
    /// With no selected card, only Selected is cleared and the list is kept.
    /// </summary>
    public void OnShow()
    {
        var main = ServicesRegistry.ServiceProvider.GetService<IMainModel>();
        var selectedCard = main?.GetSelectedCard();
        if (selectedCard is not null)
        {
            Update(selectedCard);
        }
        else
        {
            Selected = null;
        }
    }

    public ReactiveCommand<Unit, Unit> ShowCertificateCommand { get; }
    public ReactiveCommand<string, Unit> NavigateKeyCommand { get; }

    /// <summary>
    /// Without navigation or a main model nothing happens. The key is saved to the cache before the
    /// view changes, and the view changes only when a card is selected and the cache service
    /// exists.
    /// </summary>
    private void NavigateKey(string keyId)
    {
        var cache = ServicesRegistry.ServiceProvider.GetService<ICacheService>();
        var main = ServicesRegistry.ServiceProvider.GetService<IMainModel>();
        var navigation = ServicesRegistry.ServiceProvider.GetService<INavigation>();
        if (navigation is null || main is null)
        {
            return;
        }

        // 1. Select key
        var selectedCard = main.GetSelectedCard();
        if (selectedCard is not null && cache is not null)
        {
            cache.SelectKey(selectedCard.Card.NodePath, keyId);

            // 2. Change page
            navigation.ChangeView("Keys");
        }
    }
}
