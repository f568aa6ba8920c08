using System.Text.Json;

namespace TalleTec;

/// <summary>What the window restores at start: history, the last view and the workspaces.</summary>
internal sealed class AppSettings
{
    public bool HistoryEnabled { get; set; }
    /// <summary>True when the last view was the workspace, false for the simple monitor.</summary>
    public bool Workspace { get; set; }
    public string? ActiveProfileId { get; set; }
    public List<WatchProfile> Profiles { get; set; } = new();
}

/// <summary>settings.json in the data folder. A missing or unreadable file gives defaults.</summary>
internal static class SettingsStore
{
    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
    };

    public static string FilePath => Path.Combine(ProductInfo.DataDirectory, "settings.json");

    public static AppSettings Load()
    {
        try
        {
            var settings = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath), Options) ?? new AppSettings();
            settings.Profiles = Services.ProfileBackup.Normalize(settings.Profiles);
            return settings;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or NotSupportedException)
        {
            return new AppSettings();
        }
    }

    public static void Save(AppSettings settings)
    {
        try
        {
            Directory.CreateDirectory(ProductInfo.DataDirectory);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(settings, Options));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Settings are a convenience; the next change tries again.
        }
    }
}
