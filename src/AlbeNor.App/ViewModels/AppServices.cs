/*
 * Bundles the services a new window depends on into one object, so a view model can be handed a
 * single argument instead of a long parameter list. The constructor stores each collaborator
 * unchanged, and read-only properties expose them. The last four collaborators are optional, and
 * their properties stay null when they are left out. The small FindFileChoice record carries the
 * user's answer from the find-file prompt.
 */
using AlbeNor.App.Mvvm;
using AlbeNor.App.Services;
using AlbeNor.Core.Abstractions;
using AlbeNor.Core.Analytics;
using AlbeNor.Core.Recovery;
using AlbeNor.Core.Services;
using AlbeNor.Data;
using AlbeNor.Import.RenreVex;
using AlbeNor.Licensing;
using System;

namespace AlbeNor.App.ViewModels;

/// <summary>
/// In FindFileViewModel, only Pick choices carry a path; Remove and Cancel leave Path null.
/// </summary>
public sealed record FindFileChoice(FindFileAction Action, string? Path = null)
{
    /// <summary>
    /// One shared instance, created once; record value equality means any Cancel choice with no
    /// path compares equal to it.
    /// </summary>
    public static FindFileChoice Cancelled { get; } = new(FindFileAction.Cancel);
}

/// <summary>Everything a fresh window needs.</summary>
public sealed class AppServices
{
    /// <summary>
    /// The import, license, update and analytics services default to null, so consumers must
    /// null-check those properties before use.
    /// </summary>
    public AppServices(
        ISpaceStore store, ResourceService resources, RecoveryCoordinator coordinator,
        SettingsStore settingsStore, AppSettings settings,
        IAppPaths paths, IShellLauncher launcher, IDialogService dialogs, IClipboardService clipboard,
        IUiDispatcher ui, DebouncedSaver saver, TimeProvider time, BackupManager backups, IAppLifecycle lifecycle,
        RenreVexImportManager? imports = null, LicenseManager? license = null, UpdateChecker? updates = null,
        AnalyticsClient? analytics = null)
    {
        Store = store;
        Resources = resources;
        Coordinator = coordinator;
        SettingsStore = settingsStore;
        Settings = settings;
        Paths = paths;
        Launcher = launcher;
        Dialogs = dialogs;
        Clipboard = clipboard;
        Ui = ui;
        Saver = saver;
        Time = time;
        Backups = backups;
        Lifecycle = lifecycle;
        Imports = imports;
        License = license;
        Updates = updates;
        Analytics = analytics;
    }

    public ISpaceStore Store { get; }
    public ResourceService Resources { get; }
    public RecoveryCoordinator Coordinator { get; }
    public SettingsStore SettingsStore { get; }
    public AppSettings Settings { get; }
    public IAppPaths Paths { get; }
    public IShellLauncher Launcher { get; }
    public IDialogService Dialogs { get; }
    public IClipboardService Clipboard { get; }
    public IUiDispatcher Ui { get; }
    public DebouncedSaver Saver { get; }
    public TimeProvider Time { get; }
    public BackupManager Backups { get; }
    public IAppLifecycle Lifecycle { get; }
    public RenreVexImportManager? Imports { get; }
    public LicenseManager? License { get; }
    public UpdateChecker? Updates { get; }
    public AnalyticsClient? Analytics { get; }
}
