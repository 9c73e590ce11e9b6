/*
 * Connects the settings page to the ICloudSignerConfig service: four boolean options, a language
 * and a theme. Settings are read when the view model is built and again each time the page is
 * shown, and they are written straight into the backing fields so that loading triggers no saves.
 * Changing an option writes the whole settings object back through SaveConfiguration. Language and
 * theme are kept as indexes into the lists supplied by Localizer and ThemeSelector. A language
 * change reloads the strings, rebuilds the theme list and re-applies the theme index. Load, save
 * and language errors are logged, not thrown.
 */
#region

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using CloudSigner.Configuration;
using CloudSigner.DataModel;
using CloudSignerNg.Interfaces;
using CloudSignerNg.Localizer;
using CloudSignerNg.ThemeSelector;
using CloudSignerNg.Util;
using DynamicData;
using Microsoft.Extensions.DependencyInjection;
using NLog;
using ReactiveUI;
using Settings = CloudSigner.DataModel.Settings;

#endregion

namespace CloudSignerNg.ViewModels
{
    public class ConfigurationViewModel : ViewModelBase, IConfigurationViewModel
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        private bool _autoAcceptOTT;
        private bool _hideWindowAfterSuccessfulSign;
        private bool _verifyIfDataIsUpToDate;
        private bool _sessionOTT;
        /// <summary>
        /// Language list supplied by Localizer; _currentLanguage indexes into it.
        /// </summary>
        private IReadOnlyList<Language> _languages;
        /// <summary>
        /// Falls back to 0 when the stored culture code is not found in _languages.
        /// </summary>
        private int _currentLanguage;
        private IReadOnlyList<Theme> _themes;
        /// <summary>
        /// Index into _themes; it is only applied and saved while it lies inside the list.
        /// </summary>
        private int _currentTheme;
        
        public ConfigurationViewModel()
        {
            // Both lists must be filled before LoadConfiguration, because SelectCulture and
            // SelectTheme search them to turn stored codes and names into indexes.
            _languages = Localizer.Localizer.GetLanguages();
            _themes = ThemeSelector.ThemeSelector.Themes;
            
            LoadConfiguration();
        }
        
        public bool AutoAcceptOTT
        {
            get => _autoAcceptOTT;
            set
            {
                // SaveConfiguration runs even when the value did not change; RaiseAndSetIfChanged
                // only skips the notification.
                this.RaiseAndSetIfChanged(ref _autoAcceptOTT, value);
                SaveConfiguration();
            }
        }

        public bool HideWindowAfterSuccessfulSign
        {
            get => _hideWindowAfterSuccessfulSign;
            set
            {
                this.RaiseAndSetIfChanged(ref _hideWindowAfterSuccessfulSign, value);
                SaveConfiguration();
            }
        }
        
        public bool VerifyIfDataIsUpToDate
        {
            get => _verifyIfDataIsUpToDate;
            set
            {
                this.RaiseAndSetIfChanged(ref _verifyIfDataIsUpToDate, value);
                SaveConfiguration();
            }
        }
        
        public bool SessionOTT
        {
            get => _sessionOTT;
            set
            {
                this.RaiseAndSetIfChanged(ref _sessionOTT, value);
                SaveConfiguration();
            }
        }
        
        public IReadOnlyList<Language> Languages 
        { 
            get => _languages;
            private set => _languages = value;
        }

        /// <summary>
        /// The order matters: strings are reloaded first, then ThemeSelector rebuilds the theme
        /// list, and the saved index is re-applied so the same position stays selected in the new
        /// list.
        /// </summary>
        public int CurrentLanguage
        {
            get => _currentLanguage;
            set
            {
                this.RaiseAndSetIfChanged(ref _currentLanguage, value);
                UpdateLanguage();
                // Captured before the rebuild, because the CurrentTheme setter below applies
                // whatever theme sits at this index in the new list.
                var currentTheme = CurrentTheme;
                ThemeSelector.ThemeSelector.InitializeThemes();
                Themes = ThemeSelector.ThemeSelector.Themes;
                // Themes has a private setter that raises nothing, so the view is told about the
                // new list explicitly.
                this.RaisePropertyChanged(nameof(Themes));
                // Goes through the setter, which selects the theme and saves when the index is in
                // range; the save at the end of this setter writes the settings a second time.
                CurrentTheme = currentTheme;
                WindowsUtil.UpdateLayout();
                SaveConfiguration();
            }
        }

        public IReadOnlyList<Theme> Themes
        {
            get => _themes;
            private set => _themes = value;
        }

        public int CurrentTheme {
            get => _currentTheme;
            set
            {
                this.RaiseAndSetIfChanged(ref _currentTheme, value);
                // A negative or too-large index is still stored and notified, but it is neither
                // applied nor saved.
                if(_currentTheme >= 0 && _currentTheme < _themes.Count )
                {
                    ThemeSelector.ThemeSelector.SelectTheme(Themes[_currentTheme]);
                    WindowsUtil.UpdateLayout();
                    SaveConfiguration();
                }
            }
        }

        public void Clear()
        {
            
        }

        public void OnShow()
        {
            LoadConfiguration();
        }
        
        private void LoadConfiguration()
        {
            try
            {
                // Microsoft DI's GetService returns null when the service is not registered;
                // nothing is loaded then and the fields keep their values.
                var configManager = ServicesRegistry.ServiceProvider.GetService<ICloudSignerConfig>();
                if (configManager != null)
                {
                    // Load refreshes Settings from storage before any field is read from it.
                    configManager.Load();
                    Settings settings = configManager.Settings;
                    // Fields are set directly, not through the setters, so loading does not call
                    // SaveConfiguration or switch language or theme.
                    _autoAcceptOTT = settings.AutoAcceptOTT;
                    _hideWindowAfterSuccessfulSign = settings.HideWindowAfterSuccessfulSign;
                    _verifyIfDataIsUpToDate = settings.VerifyIfDataIsUpToDate;
                    _sessionOTT = settings.SessionOTT;
                    SelectCulture(settings.Culture);
                    SelectTheme(settings.Theme);
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
        }
        
        private void SaveConfiguration()
        {
            try
            {
                var configurationService = ServicesRegistry.ServiceProvider.GetService<ICloudSignerConfig>();
                if( configurationService != null)
                {
                    // The service's own Settings object is changed in place, and Save then
                    // persists it.
                    Settings settings = configurationService.Settings;
                    settings.AutoAcceptOTT = AutoAcceptOTT;
                    settings.HideWindowAfterSuccessfulSign = HideWindowAfterSuccessfulSign;
                    settings.VerifyIfDataIsUpToDate = VerifyIfDataIsUpToDate;
                    settings.SessionOTT = SessionOTT;
                    // "system" is kept while the language shown is still the one it stands for.
                    var followsSystem = settings.Culture.CompareTo(Localizer.Localizer.SystemCulture) == 0 &&
                                        _currentLanguage == CultureIndex(Localizer.Localizer.SystemCulture);
                    // Example: the stored culture is the system marker, the OS culture resolves to
                    // index 2, and _currentLanguage is 2, so the marker is kept; after the user
                    // picks index 0, Culture becomes _languages[0].Code.
                    if( _currentLanguage < _languages.Count && !followsSystem)
                    {
                        settings.Culture = _languages[_currentLanguage].Code;
                    }
                    if( _currentTheme >= 0 && _currentTheme < _themes.Count)
                    {
                        // The theme is stored by name, and SelectTheme matches it back by name.
                        settings.Theme = _themes[_currentTheme].Name;
                    }
                    configurationService.Save();
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
        }
        
        private void SelectCulture(string code)
        {
            _currentLanguage = CultureIndex(code);
        }

        /// <summary>
        /// The system marker resolves to CultureInfo.CurrentCulture.Name. A code must match a
        /// language code exactly, so "en-GB" does not match an "en" entry, and any unmatched code
        /// yields index 0.
        /// </summary>
        private int CultureIndex(string code)
        {
            var selected = code.CompareTo(Localizer.Localizer.SystemCulture) == 0 ? CultureInfo.CurrentCulture.Name: code;

            var language = Languages.FirstOrDefault(v => v.Code.CompareTo(selected) == 0);
            return language != null? Languages.IndexOf(language): 0;
        }
        
        /// <summary>
        /// A null or empty name means Theme.Default, and an unknown name also falls back to
        /// Theme.Default; if the default is missing from the list, index 0 is used.
        /// </summary>
        private void SelectTheme(string name)
        {
            var selected = string.IsNullOrEmpty(name) ? Theme.Default: name;

            var theme = Themes.FirstOrDefault(v => v.Name.CompareTo(selected) == 0);
            if( theme == null)
            {
                theme = Themes.FirstOrDefault(v => v.Name.CompareTo(Theme.Default) == 0);
            }
            _currentTheme = theme != null? Themes.IndexOf(theme): 0;
        }
        
        private void UpdateLanguage()
        {
            try
            {
                // An exception from the index lookup or from LoadLanguage is caught and logged
                // below.
                var code = _languages[_currentLanguage].Code;
                Localizer.Localizer.Instance.LoadLanguage(code);
                WindowsUtil.UpdateLayout();
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
        }
    }
}
