/*
 * Turns one data-model Key into a key entry for display. The Key constructor keeps the certificate
 * label and id, then parses the key's certificate with CertificateUtil. Only when that yields a
 * certificate does it fill label, type, use count and id and list them as localized rows in
 * Properties. The public exponent and a shortened modulus are added to those rows, both converted
 * from Base64 to hex. Selecting the item passes this view model to the registered INavigation
 * service's OnKeySelected.
 */
using System;
using System.Collections.ObjectModel;
using System.Reactive;
using System.Security.Cryptography.X509Certificates;
using CloudSigner.DataModel;
using CloudSignerNg.Interfaces;
using CloudSignerNg.Localizer;
using CloudSignerNg.Models;
using CloudSignerNg.Util;
using Microsoft.Extensions.DependencyInjection;
using NLog;
using ReactiveUI;

namespace CloudSignerNg.ViewModels
{
    public class KeyViewModel : ViewModelBase, IKeyViewModel
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        public string CertificateLabel { get; private set; } = "";
        public string CertificateId { get; private set; } = "";
        
        /// <summary>
        /// In this class the parsed certificate only decides whether the rows and the Label, Type,
        /// UseCounter and Id properties are filled.
        /// </summary>
        private readonly X509Certificate2? _x509Certificate;

        private bool _selected;
        private ObservableCollection<KeyValue> _properties = new ObservableCollection<KeyValue>();
        private string _label = "";
        private string _type = "";
        private string _useCounter = "";
        private string _id = "";
        
        
        /// <summary>
        /// Leaves every text empty; KeysViewModel.Clear uses an instance built this way as its
        /// Selected value.
        /// </summary>
        public KeyViewModel()
        {
            CertificateSelectedCommand = ReactiveCommand.Create(
                () =>
                {
                    // Resolved when the command runs; without a registered INavigation the command
                    // does nothing.
                    var navigation = ServicesRegistry.ServiceProvider.GetService<INavigation>();
                    navigation?.OnKeySelected(this);
                });
        }
        public KeyViewModel(Key key)
        {
            CertificateSelectedCommand = ReactiveCommand.Create(
                () =>
                {
                    var navigation = ServicesRegistry.ServiceProvider.GetService<INavigation>();
                    navigation?.OnKeySelected(this);
                });
            
            // Set before the try block, so these two survive a parse failure even though Label and
            // Id then stay empty.
            CertificateLabel = key.Label;
            CertificateId = key.CertificateId;
            try
            {
                // Filled while not yet observed and assigned once; when parsing throws, Properties
                // keeps its initial empty collection.
                var properties = new ObservableCollection<KeyValue>();
                _x509Certificate = CertificateUtil.CertFromString(key.Certificate);
                if (_x509Certificate != null)
                {
                    Label = key.Label;
                    Type = key.KeyAlg;
                    UseCounter = key.UseCounter.ToString();
                    Id = key.KeyId;
                    var exponent = DataUtil.Base64ToHex(key.PublicExponent);
                    // The modulus is long, so it is shortened to its first and last
                    // MAX_SUBLENGTH characters before display.
                    var modulus = DataUtil.Shorten(DataUtil.Base64ToHex(key.PublicModulus), DataUtil.MAX_SUBLENGTH);
                    // The order of the Add calls is the order in which the rows are shown.
                    properties.Add(new KeyValue{Key= Localizer.Localizer.Instance["KeyViewModel_Label"], Value= Label});
                    properties.Add(new KeyValue{Key= Localizer.Localizer.Instance["KeyViewModel_KeyType"], Value= Type});
                    properties.Add(new KeyValue{Key= Localizer.Localizer.Instance["KeyViewModel_KeyNumOfUse"], Value= UseCounter});
                    properties.Add(new KeyValue{Key= Localizer.Localizer.Instance["KeyViewModel_Identifier"], Value= Id});
                    properties.Add(new KeyValue{Key= Localizer.Localizer.Instance["KeyViewModel_PubExp"], Value= exponent});
                    properties.Add(new KeyValue{Key= Localizer.Localizer.Instance["KeyViewModel_Modulus"], Value= modulus});
                }
                // Also runs when CertificateUtil returns null, leaving an empty row list.
                Properties = properties;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Certificate parsing error!");
            }
        }
        
        public ObservableCollection<KeyValue> Properties
        {
            get => _properties;
            set => this.RaiseAndSetIfChanged(ref _properties, value);
        }
        
        public string Label
        {
            get => _label;
            set => this.RaiseAndSetIfChanged(ref _label, value);
        }
        
        public string Type
        {
            get => _type;
            set => this.RaiseAndSetIfChanged(ref _type, value);
        }
        
        public string UseCounter
        {
            get => _useCounter;
            set => this.RaiseAndSetIfChanged(ref _useCounter, value);
        }
        
        /// <summary>
        /// Stays empty when the certificate did not parse, so KeysViewModel's cached-id lookup
        /// cannot match such a key.
        /// </summary>
        public string Id
        {
            get => _id;
            set => this.RaiseAndSetIfChanged(ref _id, value);
        }

        public bool Selected
        {
            get => _selected;
            set => this.RaiseAndSetIfChanged(ref _selected, value);
        }

        // ReSharper disable once UnusedAutoPropertyAccessor.Local
        public ReactiveCommand<Unit, Unit> CertificateSelectedCommand { get; }
    }
}
