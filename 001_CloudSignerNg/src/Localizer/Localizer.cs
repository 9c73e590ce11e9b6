/*
 * Loads translation strings from JSON files named by language code and serves them through a
 * string indexer that XAML bindings watch. LoadConfiguredCulture reads the configured culture,
 * turns "system" into the current OS culture, and picks the matching bundled language, or the
 * first one found if none matches. LoadLanguage then replaces the dictionary, using a local i18n
 * folder in dev mode or the bundled assets otherwise, and raises indexer change events so bound
 * text refreshes. A key with no translation shows as language:key.
 */
using Avalonia.Platform;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using CloudSignerNg;
using DynamicData;
using Microsoft.Extensions.DependencyInjection;

using Logger = NLog.Logger;

namespace CloudSignerNg.Localizer
{
  public class Localizer : INotifyPropertyChanged
  {

    private static readonly Logger Logger = NLog.LogManager.GetCurrentClassLogger();
    private const string BaseUri = "avares://CloudSignerNg/Assets/i18n/";
    private const string IndexerName = "Item";
    /// <summary>
    /// Invalidate raises both names so that listeners on either form of the indexer property name
    /// see the change.
    /// </summary>
    private const string IndexerArrayName = "Item[]";

    /// <summary>
    /// Settable shared instance. LocalizeExtension captures whichever instance is set at the time
    /// each XAML value is provided.
    /// </summary>
    public static Localizer Instance { get; set; } = new Localizer();

    public const string SystemCulture = "system";
    /// <summary>
    /// Starts as "pl" before any load. LoadLanguage sets it even when the load fails, and the
    /// indexer uses it as the fallback prefix.
    /// </summary>
    public string Language { get; private set; } = "pl";
    public bool I18DevMode { get; set; } = false;

    /// <summary>
    /// Null until the first successful LoadLanguage. A found file that fails to read or parse gives
    /// an empty dictionary, not null.
    /// </summary>
    private Dictionary<string, string> m_Strings;

    public static IReadOnlyList<Language> GetLanguages()
    {
      var allResources = AssetLoader.GetAssets(new Uri(BaseUri), null);
      var list = new List<Language>();

      foreach (Uri res in allResources)
      {
        if (res != null)
        {
          try
          {
            var languageCode = res.AbsoluteUri.Replace(BaseUri, "").Replace(".json", "");
            // If CultureInfo rejects the code, the exception is logged and that asset is skipped.
            var language = new CultureInfo(languageCode).NativeName;
            list.Add(new Language(languageCode, language));
          }
          catch (Exception ex)
          {
            Logger.Error(ex, $"Error when processing language resource ({res.ToString()})");
          }
        }
      }

      return list.AsReadOnly();
    }

    public void LoadConfiguredCulture()
    {
      var config = ServicesRegistry.ServiceProvider.GetService<CloudSigner.Configuration.ICloudSignerConfig>();
      // Without a registered config service, nothing is loaded and the current strings stay.
      if (config != null)
      {
        config.Load();
        string configuredCulture = config.Settings.Culture;
        // "system" selects the OS culture name, such as "de-DE". Any other value must equal a
        // language code exactly, so "de" does not match "de-DE".
        string selected = configuredCulture.CompareTo(SystemCulture) == 0 ? CultureInfo.CurrentCulture.Name : configuredCulture;

        var languages = GetLanguages();
        var found = languages.FirstOrDefault((v) => { return v.Code.CompareTo(selected) == 0; });
        // With no match, index 0 picks the first asset in enumeration order. An empty language
        // list makes languages[0] throw.
        int i = found != null ? languages.IndexOf(found) : 0;

        LoadLanguage(languages[i].Code);
      }
    }

    public bool LoadLanguage(string language)
    {
      Language = language;
      Uri resUri = new System.Uri(BaseUri + language + ".json");

      // filePath stays empty outside dev mode. File.Exists returns false for an empty path, so the
      // asset branch runs.
      string filePath = "";
      if (I18DevMode)
      {
        string workingDirectory = Directory.GetCurrentDirectory();
        Logger.Info($"Dev i18n mode active, loading from {workingDirectory}");
        // For a working directory C:\app and language en, this gives C:\app\i18n\en.json.
        filePath = Path.Combine(workingDirectory, Path.Combine("i18n", language + ".json"));
        Logger.Info($"Full local path: {filePath}");
      }

      if (File.Exists(filePath))
      {
        Logger.Info("Full local path found");
        m_Strings = LoadDictionary(filePath);
        Invalidate();
        return true;
      }
      else if (AssetLoader.Exists(resUri, null))
      {
        m_Strings = LoadDictionary(resUri);
        Invalidate();
        return true;
      }
      // When neither source exists, the strings and events are left alone, but Language already
      // holds the new code.
      return false;
    }

    private static Dictionary<string, string> LoadDictionary(System.Uri uri)
    {
      try
      {
        var stream = AssetLoader.Open(uri, null);
        using (StreamReader sr = new StreamReader(stream, Encoding.UTF8))
        {
          // Disposing the reader also disposes the asset stream. The JSON parser reads the raw
          // bytes directly.
          return LoadDictionaryFromStream(sr.BaseStream);
        }
      }
      catch (Exception ex)
      {
        Logger.Error(ex, "Error loading JSON file from Uri");
      }
      // An open or read failure is logged and gives an empty dictionary, so every key then falls
      // back to language:key.
      return new Dictionary<string, string>();
    }

    private static Dictionary<string, string> LoadDictionary(string path)
    {
      try
      {
        using (var stream = File.OpenRead(path))
        {
          using (StreamReader sr = new StreamReader(stream, Encoding.UTF8))
          {
            return LoadDictionaryFromStream(sr.BaseStream);
          }
        }
      }
      catch (Exception ex)
      {
        Logger.Error(ex, "Error loading JSON file");
      }

      return new Dictionary<string, string>();
    }

    private static Dictionary<string, string> LoadDictionaryFromStream(Stream stream)
    {
      Dictionary<string, string> dictionary = null;
      try
      {
        // Translation files may contain comments and trailing commas. A JSON null gives an empty
        // dictionary. Any parse error, including non-string values, is logged and also gives an
        // empty dictionary.
        var options = new JsonSerializerOptions
        {
          ReadCommentHandling = JsonCommentHandling.Skip,
          AllowTrailingCommas = true
        };
        dictionary = JsonSerializer.Deserialize<Dictionary<string, string>>(stream, options);
        if (dictionary == null)
        {
          dictionary = new Dictionary<string, string>();
        }
      }
      catch (Exception ex)
      {
        Logger.Error(ex, "Error parsing JSON dictionary");
        dictionary = new Dictionary<string, string>();
      }

      return dictionary;
    }

    public event PropertyChangedEventHandler PropertyChanged;

    public string this[string key] {
      get {
        if (m_Strings != null)
        {
          if (m_Strings.TryGetValue(key, out string value))
          {
            // A stored backslash followed by n becomes a real line break, so a value read as a,
            // backslash, n, b shows on two lines.
            return value.Replace("\\n", "\n");
          }
        }
        // A missing key, or no loaded dictionary, gives text such as "pl:Main_Title", which makes
        // untranslated keys visible.
        return Language + ":" + key;
      }
    }


    public void Invalidate()
    {
      // These events make every binding to Localizer[key] read its value again after a load.
      PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(IndexerName));
      PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(IndexerArrayName));
    }
  }
}
