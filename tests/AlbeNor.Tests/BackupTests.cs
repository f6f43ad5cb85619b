/*
 * xUnit builds a fresh instance for each test, each with its own temporary folder holding data and
 * backups subfolders, a migrated database, loaded settings and a BackupManager. That manager's
 * clock is a ManualTime that the tests move by hand. Restores are checked in two stages:
 * StageRestore validates a backup and leaves a pending file, and
 * BackupService.ApplyPendingRestore, the step run at the next start, swaps it in. Dispose deletes
 * the folder afterwards.
 */
using AlbeNor.Core.Services;
using AlbeNor.Data;
using AlbeNor.Data.Migrations;
using AlbeNor.Windows.Paths;
using Xunit;

namespace AlbeNor.Tests;

public sealed class BackupTests : IDisposable
{
    private readonly TempDir _dir = new();
    private readonly AppPaths _paths;
    /// <summary>
    /// A fixed start time makes the daily-due checks exact; tests add hours or days to Now.
    /// </summary>
    private readonly ManualTime _time = new(new DateTimeOffset(2026, 3, 1, 9, 0, 0, TimeSpan.Zero));
    private readonly SettingsStore _settingsStore;
    private readonly AppSettings _settings;
    private readonly AlbeNorStore _store;
    private readonly BackupManager _backups;

    public BackupTests()
    {
        _paths = new AppPaths(_dir.File("data"), _dir.File("backups"));
        // The data folder is created first, migration builds the database inside it, and only then
        // is the store opened.
        Directory.CreateDirectory(_paths.DataRoot);
        MigrationRunner.Migrate(_paths.DatabaseFile, _paths.SafetyBackupDirectory);
        _store = new AlbeNorStore(_paths.DatabaseFile);
        _settingsStore = new SettingsStore(_paths.SettingsFile);
        _settings = _settingsStore.Load();
        _backups = new BackupManager(_paths, _store, _settings, _settingsStore, _time);
    }

    public void Dispose() => _dir.Dispose();

    [Fact]
    public void Settings_round_trip_and_fall_back_to_defaults()
    {
        Assert.Equal(("System", "OpenFile", null), (_settings.Theme, _settings.DoubleClickFileAction, _settings.BackupDirectory));
        _settings.Theme = "Dark";
        _settings.LastSpaceId = "abc";
        _settingsStore.Save(_settings);
        // Each Load reads the file again, so both values are checked after a real round trip.
        Assert.Equal(("Dark", "abc"), (_settingsStore.Load().Theme, _settingsStore.Load().LastSpaceId));

        File.WriteAllText(_paths.SettingsFile, "{ not json");
        // A settings file that is not valid JSON loads as defaults instead of throwing.
        Assert.Equal("System", _settingsStore.Load().Theme);
    }

    [Fact]
    public void Backups_are_made_listed_daily_and_follow_the_chosen_folder()
    {
        Assert.True(_backups.IsDefaultFolder);
        // With no earlier backup the first automatic run is due; two hours later it is not, and
        // one day after that, 26 hours after the first, it is due again.
        Assert.True(_backups.RunAutomaticIfDue());
        _time.Now += TimeSpan.FromHours(2);
        Assert.False(_backups.RunAutomaticIfDue());
        _time.Now += TimeSpan.FromDays(1);
        Assert.True(_backups.RunAutomaticIfDue());

        var listed = _backups.List();
        Assert.Equal(2, listed.Count);
        // The newest backup is listed first, and its time is also saved as LastBackupUtc in the
        // settings.
        Assert.Equal(_time.Now, listed[0].CreatedUtc);
        Assert.True(listed[0].Bytes > 0);
        Assert.Equal(_time.Now, _settingsStore.Load().LastBackupUtc);

        _backups.SetFolder(_dir.File("elsewhere"));
        Assert.False(_backups.IsDefaultFolder);
        // The listing follows the chosen folder, so the two backups in the default folder no
        // longer show.
        Assert.Empty(_backups.List());
        _backups.BackupNow();
        Assert.Single(Directory.GetFiles(_dir.File("elsewhere")));
        _backups.SetFolder(null);
        Assert.Equal(_paths.DefaultBackupDirectory, _backups.Folder);
        Assert.Null(_backups.LastProblem);

        // Pointing the folder at the database file, an existing file rather than a folder, makes
        // BackupNow return null and record a problem instead of throwing.
        _backups.SetFolder(_paths.DatabaseFile);
        Assert.Null(_backups.BackupNow());
        Assert.NotNull(_backups.LastProblem);
    }

    [Fact]
    public void A_staged_restore_brings_old_spaces_back_at_the_next_start_with_a_safety_copy()
    {
        _store.CreateSpace("Before");
        var backup = _backups.BackupNow()!;
        _store.CreateSpace("After");

        Assert.Equal(RestoreStageResult.Staged, _backups.StageRestore(backup));
        // This is the step the next start runs: it replaces the database so only the space created
        // before the backup remains, and keeps the old database as a before-restore safety copy.
        Assert.Equal(RestoreApplyResult.Applied, BackupService.ApplyPendingRestore(_paths.DatabaseFile, _paths.PendingRestoreFile, _paths.SafetyBackupDirectory));
        Assert.Equal(["Before"], _store.ListActiveSpaces().Select(s => s.Space.Name));
        Assert.Single(Directory.GetFiles(_paths.SafetyBackupDirectory, "albenor-before-restore-*"));
        // The pending file is consumed, so a second apply finds nothing.
        Assert.Equal(RestoreApplyResult.NothingPending, BackupService.ApplyPendingRestore(_paths.DatabaseFile, _paths.PendingRestoreFile, _paths.SafetyBackupDirectory));
    }

    [Fact]
    public void Damaged_and_newer_backups_are_refused_and_data_is_unchanged()
    {
        _store.CreateSpace("Kept");
        var damaged = _dir.File("damaged.db");
        File.WriteAllText(damaged, "this is not a database");
        // A text file offered as a backup is refused as Damaged.
        Assert.Equal(RestoreStageResult.Damaged, _backups.StageRestore(new BackupInfo(damaged, _time.Now, 10)));

        var newer = _backups.BackupNow()!;
        using (var c = AlbeNorDatabase.Open(newer.Path))
        {
            using var cmd = c.CreateCommand();
            // Adding a SchemaMigrations row with version 9 makes StageRestore refuse the backup as
            // NewerVersion without staging anything.
            cmd.CommandText = "INSERT INTO SchemaMigrations VALUES (9, 'x');";
            cmd.ExecuteNonQuery();
        }
        Assert.Equal(RestoreStageResult.NewerVersion, _backups.StageRestore(newer));
        Assert.False(File.Exists(_paths.PendingRestoreFile));

        // Copying the damaged file straight into the pending slot bypasses StageRestore, so
        // ApplyPendingRestore itself must reject it, keep the data and delete the pending file.
        File.Copy(damaged, _paths.PendingRestoreFile);
        Assert.Equal(RestoreApplyResult.Rejected, BackupService.ApplyPendingRestore(_paths.DatabaseFile, _paths.PendingRestoreFile, _paths.SafetyBackupDirectory));
        Assert.Equal(["Kept"], _store.ListActiveSpaces().Select(s => s.Space.Name));
        Assert.False(File.Exists(_paths.PendingRestoreFile));
    }
}
