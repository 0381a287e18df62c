using System.Text.Json;

namespace GalbeVio;

/// <summary>
/// User preferences, stored in the user's application data folder.
/// </summary>
public sealed class LauncherSettings
{
    public string InstallPath { get; set; } = Platform.DefaultInstallPath;

    static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create),
        "solneto", "launcher.json");

    public static LauncherSettings Load()
    {
        try
        {
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<LauncherSettings>(File.ReadAllText(FilePath)) ?? new();
        }
        catch { /* corrupt settings just fall back to defaults */ }
        return new();
    }

    public void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch { /* losing a preference is not worth crashing over */ }
    }
}
