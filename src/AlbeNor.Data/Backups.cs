using System.Globalization;
using AlbeNor.Core.Abstractions;
using AlbeNor.Core.Services;
using AlbeNor.Data.Migrations;
using Microsoft.Data.Sqlite;

namespace AlbeNor.Data;

public sealed record BackupInfo(string Path, DateTimeOffset CreatedUtc, long Bytes);

public enum RestoreStageResult { Staged, Damaged, NewerVersion, Failed }

public enum RestoreApplyResult { NothingPending, Applied, Rejected, Failed }

/// <summary>Applies a staged restore at start, before anything opens the database.</summary>
public static class BackupService
{
    /// <summary>
    /// A readable pending file replaces the database after the current one is saved to the safety
    /// folder; an unreadable one is set aside; an I/O failure changes nothing.
    /// </summary>
    public static RestoreApplyResult ApplyPendingRestore(string databaseFile, string pendingFile, string safetyDirectory)
    {
        if (!File.Exists(pendingFile)) return RestoreApplyResult.NothingPending;
        try
        {
            if (Inspect(pendingFile) != RestoreStageResult.Staged)
            {
                File.Move(pendingFile, pendingFile + ".rejected", overwrite: true);
                return RestoreApplyResult.Rejected;
            }

            if (File.Exists(databaseFile))
            {
                Directory.CreateDirectory(safetyDirectory);
                File.Copy(databaseFile, Path.Combine(safetyDirectory, $"albenor-before-restore-{Stamp(DateTimeOffset.UtcNow)}.db"), overwrite: true);
            }
            File.Move(pendingFile, databaseFile, overwrite: true);
            return RestoreApplyResult.Applied;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return RestoreApplyResult.Failed;
        }
    }

    /// <summary>Staged for a readable AlbeNor database this build can open, else why not.</summary>
    internal static RestoreStageResult Inspect(string file)
    {
        try
        {
            using var connection = AlbeNorDatabase.Open(file, SqliteOpenMode.ReadOnly);
            using var check = connection.CreateCommand();
            check.CommandText = "PRAGMA quick_check;";
            if (!"ok".Equals(check.ExecuteScalar() as string, StringComparison.Ordinal)) return RestoreStageResult.Damaged;
            check.CommandText = "SELECT COALESCE(MAX(Version), 0) FROM SchemaMigrations;";
            var version = Convert.ToInt32(check.ExecuteScalar());
            return version == 0 ? RestoreStageResult.Damaged
                : version > MigrationRunner.LatestVersion ? RestoreStageResult.NewerVersion
                : RestoreStageResult.Staged;
        }
        catch (SqliteException)
        {
            return RestoreStageResult.Damaged;
        }
    }

    internal static string Stamp(DateTimeOffset utc) => utc.UtcDateTime.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
}

/// <summary>
/// Makes consistent copies of the live database in the backup folder (the one in settings, else
/// the default), one automatically about once a day, lists them and stages a restore.
/// </summary>
public sealed class BackupManager(IAppPaths paths, AlbeNorStore store, AppSettings settings, SettingsStore settingsStore,
    TimeProvider time, Action<string>? logger = null)
{
    private const string Prefix = "AlbeNor-backup-";
    private static readonly TimeSpan AutomaticInterval = TimeSpan.FromHours(23);
    private readonly object _gate = new();

    public string Folder => string.IsNullOrWhiteSpace(settings.BackupDirectory) ? paths.DefaultBackupDirectory : settings.BackupDirectory;

    public bool IsDefaultFolder => string.IsNullOrWhiteSpace(settings.BackupDirectory);

    public DateTimeOffset? LastBackupUtc => settings.LastBackupUtc;

    /// <summary>Why the last backup failed; null after a good one.</summary>
    public string? LastProblem { get; private set; }

    /// <summary>Null goes back to the default folder.</summary>
    public void SetFolder(string? folder)
    {
        settings.BackupDirectory = string.IsNullOrWhiteSpace(folder) ? null : folder;
        settingsStore.Save(settings);
    }

    public IReadOnlyList<BackupInfo> List()
    {
        if (!Directory.Exists(Folder)) return [];
        return new DirectoryInfo(Folder).GetFiles(Prefix + "*.db")
            .Select(file => new BackupInfo(file.FullName,
                DateTimeOffset.TryParseExact(file.Name[Prefix.Length..^3], "yyyyMMdd-HHmmss", CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal, out var created) ? created : new DateTimeOffset(file.LastWriteTimeUtc, TimeSpan.Zero),
                file.Length))
            .OrderByDescending(info => info.CreatedUtc)
            .ToList();
    }

    /// <summary>Copies the live database through SQLite's backup, so a write in progress is never half copied.</summary>
    public BackupInfo? BackupNow()
    {
        lock (_gate)
        {
            var now = time.GetUtcNow();
            var target = Path.Combine(Folder, Prefix + BackupService.Stamp(now) + ".db");
            var partial = target + ".partial";
            try
            {
                Directory.CreateDirectory(Folder);
                using (var source = AlbeNorDatabase.Open(store.DatabasePath))
                using (var copy = AlbeNorDatabase.Open(partial))
                {
                    source.BackupDatabase(copy);
                }
                File.Move(partial, target, overwrite: true);
                settings.LastBackupUtc = now;
                settingsStore.Save(settings);
                LastProblem = null;
                logger?.Invoke("Backup written.");
                return new BackupInfo(target, now, new FileInfo(target).Length);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or SqliteException)
            {
                try { File.Delete(partial); } catch (Exception cleanup) when (cleanup is IOException or UnauthorizedAccessException) { }
                LastProblem = "The last backup couldn't be saved: " + ex.Message;
                logger?.Invoke("Backup failed: " + ex.GetType().Name);
                return null;
            }
        }
    }

    /// <summary>Backs up when there is no backup yet or the last one is about a day old.</summary>
    public bool RunAutomaticIfDue()
    {
        if (settings.LastBackupUtc is { } last && time.GetUtcNow() - last < AutomaticInterval) return false;
        return BackupNow() is not null;
    }

    /// <summary>Copies a readable backup to the pending-restore file that the next start applies.</summary>
    public RestoreStageResult StageRestore(BackupInfo backup)
    {
        var inspected = BackupService.Inspect(backup.Path);
        if (inspected != RestoreStageResult.Staged) return inspected;
        try
        {
            File.Copy(backup.Path, paths.PendingRestoreFile, overwrite: true);
            return RestoreStageResult.Staged;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            logger?.Invoke("Restore could not be staged: " + ex.GetType().Name);
            return RestoreStageResult.Failed;
        }
    }
}
