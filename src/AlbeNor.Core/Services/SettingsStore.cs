using System.Text.Json;

namespace AlbeNor.Core.Services;

/// <summary>The person's choices, kept as one JSON file.</summary>
public sealed class AppSettings
{
    /// <summary>System, Light or Dark.</summary>
    public string Theme { get; set; } = "System";

    /// <summary>A palette key, or Custom for CustomAccent.</summary>
    public string Accent { get; set; } = "Default";

    public string CustomAccent { get; set; } = "";

    public string? LastSpaceId { get; set; }

    /// <summary>OpenFile or ShowInFolder.</summary>
    public string DoubleClickFileAction { get; set; } = "OpenFile";

    /// <summary>Null means the default backup folder.</summary>
    public string? BackupDirectory { get; set; }

    public DateTimeOffset? LastBackupUtc { get; set; }
}

/// <summary>Loads and saves <see cref="AppSettings"/>; a missing or unreadable file gives the defaults.</summary>
public sealed class SettingsStore(string path)
{
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    public AppSettings Load()
    {
        try
        {
            return File.Exists(path)
                ? JsonSerializer.Deserialize<AppSettings>(AppDataWriter.ReadAllText(path), Options) ?? new AppSettings()
                : new AppSettings();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return new AppSettings();
        }
    }

    public void Save(AppSettings settings) =>
        AppDataWriter.AtomicWriteAllText(path, JsonSerializer.Serialize(settings, Options));
}
