/*
 * Turns the version string, app paths, store counts and settings into a fixed sequence of labelled
 * one-line entries, joined into a single string. The only choices made are small ones: yes/no
 * flags, default versus custom backup folder, and "never" when no backup time is stored.
 */
using System.Globalization;
using AlbeNor.Core.Abstractions;
using AlbeNor.Core.Domain;
using AlbeNor.Core.Services;

namespace AlbeNor.App.ViewModels;

// Builds the diagnostics text, so the same text serves for display and for
// copy-to-clipboard.
public static class DiagnosticsReport
{
    // A single block of plain text meant for “Copy diagnostics”.
    public static string Build(
        string version, IAppPaths paths, StoreDiagnostics d,
        AppSettings settings, bool backupProblem)
    {
        // A non-null LastBackupUtc is converted to UTC and formatted with the invariant culture,
        // so the text reads the same on every machine locale: a 24-hour date and time followed by
        // the literal UTC.
        string last = settings.LastBackupUtc is { } u
            ? u.UtcDateTime.ToString("yyyy-MM-dd HH:mm 'UTC'", CultureInfo.InvariantCulture)
            : "never";
        string nl = Environment.NewLine;
        var lines = new[]
        {
            "AlbeNor diagnostics",
            "Version: " + version,
            $"Channel: {paths.Channel} (packaged: {(paths.IsPackaged ? "yes" : "no")})",
            $"Windows: {Environment.OSVersion.Version}",
            $"Data format: v{d.SchemaVersion}",
            $"Spaces: {d.ActiveSpaces} (+{d.DeletedSpaces} recently deleted)",
            $"Items: {d.Resources} (available {d.Available}, offline {d.Offline}, file unavailable {d.NeedsFind}, changed {d.Changed})",
            "Theme: " + settings.Theme + "; double-click: " + settings.DoubleClickFileAction,
            $"Backup folder: {(string.IsNullOrWhiteSpace(settings.BackupDirectory) ? "default" : "custom")}; last backup: {last}; last attempt failed: {(backupProblem ? "yes" : "no")}",
        };
        // Environment.NewLine separates the entries, giving \r\n on Windows. No trailing newline
        // follows the last entry.
        return string.Join(nl, lines);
    }
}
