/*
 * Builds the data for an About screen: four component version rows filled once at construction, a
 * provider list refilled on each OnShow call, and a command that opens a license file. The
 * versions come from the file version resources of files under the configured repository path,
 * from the first installer component found for a fixed upgrade code, and from this assembly's own
 * version. The configuration and the signing context are fetched from ServicesRegistry each time
 * they are needed. Failed version lookups are logged or replaced by an empty or localized
 * placeholder.
 */
using CloudSignerNg.Interfaces;
using CloudSignerNg.Localizer;
using CloudSignerNg.Models;
using CloudSigner.Configuration;
using CloudSignerNg.Util;
using Microsoft.Extensions.DependencyInjection;
using ReactiveUI;
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Reactive;
using System.Reflection;

namespace CloudSignerNg.ViewModels
{
    public class AboutViewModel : ViewModelBase, IAboutViewModel
    {
        /// <summary>
        /// 32-bit library name, tried first for the PKCS#11 version row.
        /// </summary>
        const string Pkcs11FileName = "CloudSignerP11.dll";
        /// <summary>
        /// Only consulted when reading the version of the 32-bit name gives an empty string.
        /// </summary>
        const string Pkcs11FileName64 = "CloudSignerP1164.dll";
        /// <summary>
        /// Upgrade code handed to MsiVersion to find the installed package; only the first
        /// component returned is shown.
        /// </summary>
        private const string CloudSignerGuid = "{79A1BC10-8B44-4FA6-9D89-39296ABD74AF}";

        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

        private ObservableCollection<SoftwareComponent> _softwareComponents =
            new ObservableCollection<SoftwareComponent>();

        private ObservableCollection<CloudSigner.DataModel.Provider> _providers =
            new ObservableCollection<CloudSigner.DataModel.Provider>();

        /// <summary>
        /// Static, so the value assigned in the constructor is shared by all instances.
        /// </summary>
        public static string VendorUrl_Loc { get; private set; } = "http://www.vendor.example/";

        public AboutViewModel()
        {
            ShowLicenseCommand = ReactiveCommand.Create(() => { ShowLicense(); });
            InitializeSoftwareComponents();
            // Overwritten with the localized value every time an instance is constructed.
            VendorUrl_Loc = Localizer.Localizer.Instance["AboutViewModel_VendorUrl"];
        }
        
        private void InitializeSoftwareComponents()
        {
            // Without a configuration no rows are built and SoftwareComponents stays the empty
            // collection from its initializer.
            var config = ServicesRegistry.ServiceProvider.GetService<ICloudSignerConfig>();
            if (config != null)
            {
                // Example: if CloudSignerP11.dll cannot be read, GetVersion logs a warning and
                // returns an empty string, so the 64-bit name is tried; if that fails too, the row
                // shows an empty value.
                string pkcs11FileVersion = GetVersion(config.RepoPath, Pkcs11FileName);
                if (string.IsNullOrEmpty(pkcs11FileVersion))
                {
                    pkcs11FileVersion = GetVersion(config.RepoPath, Pkcs11FileName64);
                }
                string installationPackageLoc = Localizer.Localizer.Instance["AboutView_InstallationPackage"];
                Component[] components = MsiVersion.GetComponentsByUpgradeCode(CloudSignerGuid);
                // The placeholder stays when no installer component matches the upgrade code.
                string installationPackageVersion = Localizer.Localizer.Instance["AboutViewModel_VersionNotAvailable"];
                if (components.Length > 0) 
                {
                    installationPackageVersion = components[0].Version;
                }
                // The rows appear in this order: installer, PKCS#11 library, GUI assembly,
                // repository server file.
                SoftwareComponents =
                    new ObservableCollection<SoftwareComponent>()
                    {
                        // MSI installation package
                        new SoftwareComponent()
                            { Label = installationPackageLoc, Value = installationPackageVersion},
                        // PKCS#11 library
                        new SoftwareComponent()
                            { Label = "PKCS#11", Value = pkcs11FileVersion },
                        // GUI
                        new SoftwareComponent()
                            { Label = "GUI", Value = GetVersionByType(typeof(AboutViewModel))},
                        // RepoServer
                        new SoftwareComponent()
                            { Label = "RepoServer", Value = GetVersion(config.RepoPath, config.RepoFile)}
                    };
            }
        }

        /// <summary>
        /// Builds the same path as ShowLicense, so it reports whether that command has a file to
        /// open; false when no configuration is registered.
        /// </summary>
        public static bool IsLicenseAvailable
        {
            get
            {
                var config = ServicesRegistry.ServiceProvider.GetService<ICloudSignerConfig>();
                if (config == null)
                {
                    return false;
                }
                // The license file name comes from the localizer under this key rather than from a
                // constant.
                string licenceFileName = Localizer.Localizer.Instance["AboutViewModel_Licence"];
                return File.Exists(Path.Combine(config.RepoPath, licenceFileName));
            }
        }

        public ObservableCollection<SoftwareComponent> SoftwareComponents
        {
            get => _softwareComponents;
            set => this.RaiseAndSetIfChanged(ref _softwareComponents, value);
        }

        public ObservableCollection<CloudSigner.DataModel.Provider> Providers
        {
            get => _providers;
            set => this.RaiseAndSetIfChanged(ref _providers, value);
        }
        public static string VendorUrl => "http://www.vendor.example/";


        public ReactiveCommand<Unit, Unit> ShowLicenseCommand { get; }

        /// <summary>
        /// Opens the license file through the shell, so the operating system picks the application
        /// associated with its extension.
        /// </summary>
        public static void ShowLicense()
        {
            try
            {
                var config = ServicesRegistry.ServiceProvider.GetService<ICloudSignerConfig>();
                if (config == null)
                {
                    return;
                }
                string licenceFileName = Localizer.Localizer.Instance["AboutViewModel_Licence"];
                ProcessStartInfo process =
                    new ProcessStartInfo(Path.Combine(config.RepoPath, licenceFileName))
                    {
                        UseShellExecute = true
                    };

                // Any failure here, such as a missing file or no associated application, is
                // swallowed and the command does nothing visible.
                Process.Start(process);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns the FileVersion resource of path/file, or an empty string when the file cannot
        /// be read or carries no version; the localized no-version text is returned instead only
        /// when excludeOsX is set and the platform is not Windows.
        /// </summary>
        private static string GetVersion(string path, string file, bool excludeOsX = false)
        {
            try
            {
                // Throws when the file does not exist; the catch below logs it and falls through
                // to the fallback values.
                var info = FileVersionInfo.GetVersionInfo(Path.Combine(path, file));
                if (info is { FileVersion: not null })
                {
                    return info.FileVersion;
                }
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, $"Unable to get file version {file} from path {path}");
            }
            if (excludeOsX && !OperatingSystem.IsWindows())
            {
                return Localizer.Localizer.Instance["AboutViewModel_NoVersion"];
            }
            return "";
        }

        /// <summary>
        /// Reads the version of the assembly that defines the given type, formatted with all four
        /// parts, for example 1.2.0.0.
        /// </summary>
        private static string GetVersionByType(Type type)
        {
            try
            {
                if (type != null && type.Assembly is { } assembly)
                {
                    Version version = assembly.GetName().Version;
                    return version != null ? version.ToString(4) :
                        Localizer.Localizer.Instance["AboutViewModel_VersionNotAvailable"];
                }
                // A null type gives the localized not-available text instead of an exception.
                return Localizer.Localizer.Instance["AboutViewModel_VersionNotAvailable"];
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, $"Unable to get 'type' version ({type.Name})");
            }
            // Reached only after an exception, so callers can tell a failed lookup (empty) from a
            // missing version (localized text).
            return "";
        }

        /// <summary>
        /// Refills the provider list each time the view is shown, so providers added or removed
        /// since the last showing are reflected.
        /// </summary>
        public void OnShow()
        {
            try
            {
                // The existing collection is cleared in place, so views bound to it see removals
                // and additions; if the context throws partway, the list keeps what was added and
                // the error is logged.
                _providers.Clear();
                var context = ServicesRegistry.ServiceProvider.GetService<ICloudSignerContext>();
                if (context != null)
                {
                    foreach (var provider in context.GetAllProviders())
                    {
                        _providers.Add(provider);
                    }
                }
                Providers = _providers;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Unable to retrieve providers!");
            }
        }
        
        public void Clear()
        {
        }
    }
}
