/*
 * Turns one data-model Key into a certificate entry for display. The Key constructor parses the
 * key's certificate text with CertificateUtil, fills subject, issuer, expiry and remaining use
 * count, and lists them as localized label/value rows in Properties. The parsed X509Certificate2
 * is the only state ShowCertificate needs. On macOS the raw certificate bytes go to a temporary
 * .crt file opened with qlmanage; on any other platform the certificate goes to the Windows
 * certificate dialog, owned by the main window. Selecting the item hands this view model to the
 * registered INavigation service, and parse or display failures are logged, not thrown.
 */
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Reactive;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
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
    public class CertificateViewModel : ViewModelBase, ICertificateViewModel
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        public string CertificateId { get; private set; } = "";
        public string KeyLabel { get; private set; } = "";
        public string KeyId { get; private set; } = "";

        /// <summary>
        /// Stays null when the parameterless constructor is used, when CertificateUtil returns
        /// null, or when parsing throws before the assignment completes; both Show methods then do
        /// nothing.
        /// </summary>
        private readonly X509Certificate2? _x509Certificate;

        private bool _selected;
        private ObservableCollection<KeyValue> _properties = new ObservableCollection<KeyValue>();
        private string _subject = "";
        private string _issuer = "";
        private string _validTo = "";
        private string _useCounter = "";
        

        /// <summary>
        /// Sets up only the selection command, so every text stays empty and Properties stays an
        /// empty collection.
        /// </summary>
        public CertificateViewModel()
        {
            CertificateSelectedCommand = ReactiveCommand.Create(
                () =>
                {
                    // The service is resolved each time the command runs, not at construction; if
                    // no INavigation is registered the command does nothing.
                    var navigation = ServicesRegistry.ServiceProvider.GetService<INavigation>();
                    navigation?.OnCertificateSelected(this);
                });
        }
        public CertificateViewModel(Key key)
        {
            CertificateSelectedCommand = ReactiveCommand.Create(
                () =>
                {
                    var navigation = ServicesRegistry.ServiceProvider.GetService<INavigation>();
                    navigation?.OnCertificateSelected(this);
                });
            
            // Set before the try block, so the label and ids survive a parse failure; for example
            // KeyAlg "RSA" with Lenght 2048 gives "RSA (2048)".
            KeyLabel = $"{key.KeyAlg} ({key.Lenght})";
            KeyId = key.KeyId;
            CertificateId = key.CertificateId;
            try
            {
                // Rows go into a fresh collection that nobody observes yet and is assigned once,
                // so a bound view gets a single Properties change; if parsing throws, the old
                // empty collection stays.
                var properties = new ObservableCollection<KeyValue>();
                _x509Certificate = CertificateUtil.CertFromString(key.Certificate);
                if (_x509Certificate != null)
                {
                    // The second argument picks the name source: false reads the subject, true
                    // reads the issuer.
                    Subject = _x509Certificate.GetNameInfo(X509NameType.SimpleName, false);
                    Issuer = _x509Certificate.GetNameInfo(X509NameType.SimpleName, true);
                    // Formatted with the culture current at construction, so the expiry text does
                    // not follow a later language switch.
                    ValidTo = _x509Certificate.NotAfter.ToString(CultureInfo.CurrentCulture);
                    UseCounter = key.UseCounter.ToString();
                    properties.Add(new KeyValue{Key= Localizer.Localizer.Instance["CertificateViewModel_IssuedFor"], Value= Subject});
                    properties.Add(new KeyValue{Key= Localizer.Localizer.Instance["CertificateViewModel_IssuedBy"], Value= Issuer});
                    properties.Add(new KeyValue{Key= Localizer.Localizer.Instance["CertificateViewModel_ValidTo"], Value= ValidTo});
                    properties.Add(new KeyValue{Key= Localizer.Localizer.Instance["CertificateViewModel_UseCountLeft"], Value= UseCounter});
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
        
        public string Subject
        {
            get => _subject;
            set => this.RaiseAndSetIfChanged(ref _subject, value);
        }
        
        public string Issuer
        {
            get => _issuer;
            set => this.RaiseAndSetIfChanged(ref _issuer, value);
        }
        
        public string ValidTo
        {
            get => _validTo;
            set => this.RaiseAndSetIfChanged(ref _validTo, value);
        }
        public string UseCounter
        {
            get => _useCounter;
            set => this.RaiseAndSetIfChanged(ref _useCounter, value);
        }

        public bool Selected
        {
            get => _selected;
            set => this.RaiseAndSetIfChanged(ref _selected, value);
        }

        // ReSharper disable once UnusedAutoPropertyAccessor.Local
        public ReactiveCommand<Unit, Unit> CertificateSelectedCommand { get; }
        
        /// <summary>
        /// Any platform that is not macOS takes the Windows path.
        /// </summary>
        public void ShowCertificate()
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                ShowCertificateMac();
            }
            else
            {
                ShowCertificateWin();
            }
        }

        public void ShowCertificateMac()
        {
            try
            {
                if (_x509Certificate != null)
                {
                    // The .crt extension lets the previewer recognise the file type; the file is
                    // created here and not removed by this method.
                    var filename = GetTempFilePathWithExtension("crt");
                    using (var certFileStream = File.Create(filename))
                    {
                        var certContent = _x509Certificate.RawData;
                        certFileStream.Write(certContent, 0, certContent.Length);
                        // Flushed first, so the previewer finds the whole certificate on disk.
                        certFileStream.Flush();
                        // qlmanage -p opens the Quick Look preview of the file on macOS.
                        System.Diagnostics.Process.Start("qlmanage", new[] { "-p", filename });
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Certificate showing error!");
            }
        }

        /// <summary>
        /// Yields a unique temporary path with the given extension; for example "crt" turns
        /// ".../tmp1A2B.tmp" into ".../tmp1A2B.crt", and no file exists under the returned name
        /// yet.
        /// </summary>
        private static string GetTempFilePathWithExtension(string extension)
        {
            // GetTempFileName creates an empty file under the returned name; only the name with the
            // changed extension is used afterwards, so the empty file is removed.
            var path = Path.GetTempFileName();
            File.Delete(path);
            return Path.ChangeExtension(path, extension);
        }
        
        public void ShowCertificateWin()
        {
            try
            {
                if (_x509Certificate != null)
                {
                    // IntPtr.Zero when no main window handle can be found, in which case the
                    // dialog has no owner window.
                    var mainWindowHandle = GetMainWindowHandleWin();
                    // X509Certificate2UI is the Windows-only certificate UI, which is why this
                    // path is kept off macOS.
                    X509Certificate2UI.DisplayCertificate(_x509Certificate, mainWindowHandle);
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Certificate showing error!");
            }
        }

        /// <summary>
        /// Follows Application.Current, then the classic desktop lifetime, then MainWindow, then
        /// its platform handle; a missing link at any step returns IntPtr.Zero.
        /// </summary>
        private static IntPtr GetMainWindowHandleWin()
        {
            IntPtr mainWindowHandle = IntPtr.Zero;
            var app = Application.Current;

            if (app != null)
            {
               var lifetime = app.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime;
               if (lifetime != null && lifetime.MainWindow != null)
               {
                   var platformHandle = lifetime.MainWindow.TryGetPlatformHandle();
                   if (platformHandle != null)
                   {
                       mainWindowHandle = platformHandle.Handle;
                   }
               }
            }

            return mainWindowHandle;
        }
    }
}
