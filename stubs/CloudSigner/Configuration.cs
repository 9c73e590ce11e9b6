// Stand-in for the vendor library CloudSigner.Configuration: the program's settings, kept as JSON
// in the user's config folder, and where the RepoServer lies.
using System.Text.Json;
using CloudSigner.DataModel;

namespace CloudSigner.Configuration;

public interface ICloudSignerConfig
{
	Settings Settings { get; }
	string RepoPath { get; }
	string RepoFile { get; }
	void Load();
	void Save();
}

public class CloudSignerConfig : ICloudSignerConfig
{
	private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

	public Settings Settings { get; private set; } = new();
	public string RepoPath { get; set; } = AppContext.BaseDirectory;
	public string RepoFile { get; set; } = "RepoServer.dll";

	public static string SettingsFile => Path.Combine(
		Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), "CloudSignerNg", "settings.json");

	public void Load()
	{
		Settings = File.Exists(SettingsFile)
			? JsonSerializer.Deserialize<Settings>(File.ReadAllText(SettingsFile), Options) ?? new Settings()
			: new Settings();
	}

	public void Save()
	{
		Directory.CreateDirectory(Path.GetDirectoryName(SettingsFile)!);
		File.WriteAllText(SettingsFile, JsonSerializer.Serialize(Settings, Options));
	}
}
