using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using AlbeNor.App.Services;
using AlbeNor.App.ViewModels;
using AlbeNor.App.Views;
using AlbeNor.Core.Abstractions;
using AlbeNor.Core.Analytics;
using AlbeNor.Core.Recovery;
using AlbeNor.Core.Services;
using AlbeNor.Data;
using AlbeNor.Data.IdentityJson;
using AlbeNor.Data.Migrations;
using AlbeNor.Import.RenreVex;
using AlbeNor.Licensing;
using AlbeNor.Windows.Analytics;
using AlbeNor.Windows.Identity;
using AlbeNor.Windows.Licensing;
using AlbeNor.Windows.Shell;
using AlbeNor.Windows.Volumes;

namespace AlbeNor.App
{
    public partial class App : Application
    {
        private RecoveryCoordinator? _coordinator;
        private AppLog? _log;
        private LicenseManager? _license;

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            // Without this, an exception escaping a dialog or async completion kills the app with
            // no trace - the undiagnosable kind of crash.
            DispatcherUnhandledException += OnUnhandled;

            // Paths are resolved before anything else because the log, settings, database and
            // backups all live under them; the log exists before any step that can fail so
            // failures can be recorded.
            var paths = new AlbeNor.Windows.Paths.AppPaths();
            _log = new AppLog(paths.LogsDirectory);
            _log.Info("Starting. " + paths.Describe());

            // The theme has to be applied before the first window exists, or a dark user sees a
            // white flash and the window frame (which WPF draws, not us) stays light all session.
            var settingsStore = new SettingsStore(paths.SettingsFile);
            // Loaded once here and handed to the backup manager and services as the starting
            // settings, so every consumer begins from the same snapshot.
            var preLoadSettings = settingsStore.Load();
            Theme.ThemeManager.Apply(preLoadSettings.Theme, preLoadSettings.Accent, preLoadSettings.CustomAccent);

            // A pending restore is promoted BEFORE the database is opened. Opening first would
            // hold the file and the restore could never replace it.
            string? restoreNotice = null;
            // Rejected and Failed show the same user message and only differ in the log; a result
            // with no case leaves restoreNotice null and no toast is shown.
            switch (BackupService.ApplyPendingRestore(paths.DatabaseFile, paths.PendingRestoreFile, paths.SafetyBackupDirectory))
            {
                case RestoreApplyResult.Applied: restoreNotice = "Your backup was restored. Your previous data was saved as a safety copy."; _log.Info("Restore applied."); break;
                case RestoreApplyResult.Rejected: restoreNotice = "The backup couldn't be restored, so nothing was changed."; _log.Info("Restore rejected."); break;
                case RestoreApplyResult.Failed: restoreNotice = "The backup couldn't be restored, so nothing was changed."; _log.Info("Restore failed."); break;
            }

            // A destructive migration is backed up and version-gated BEFORE a single statement runs.
            // Once migrations land this is what keeps a bad release from corrupting data.
            try { MigrationRunner.Migrate(paths.DatabaseFile, paths.SafetyBackupDirectory); }
            catch (DatabaseTooNewException ex)
            {
                MessageBox.Show(ex.Message + "\n\nUpdate AlbeNor to open this data. Nothing was changed.",
                    "AlbeNor", MessageBoxButton.OK, MessageBoxImage.Information);
                // Shutdown is asynchronous, so the return is what stops the store from being
                // opened against a database this build cannot read.
                Shutdown(1);
                return;
            }

            // Constructed only after restore and migration, so it never sees the pre-restore or
            // pre-migration file.
            var store = new AlbeNorStore(paths.DatabaseFile);
            var codec = new IdentityCodec();
            var acquisition = new WindowsFileIdentityAcquisitionService();
            var pathKindProbe = new WindowsPathKindProbe();
            var resolver = new ResourceResolver(acquisition, new WindowsFileContinuityRecovery(),
                new WindowsVolumeCatalog(), pathKindProbe);
            // The logger closes over _log, which is assigned above and never reset, so the
            // callback cannot see null.
            _coordinator = new RecoveryCoordinator(store, resolver, codec, log: m => _log.Info(m));

            // The service is the gate between OS captures (paste, drop, import) and the store, and
            // needs no live resolver setter - it validates through the store.
            var resources = new ResourceService(store, acquisition, pathKindProbe, codec);

            // The entitlement layer is constructed before the views exist: a Pro feature
            // consults it at decision time, and the end-of-trial transition is handled even if the
            // window is opened afterwards. No network is used to start it.
            var licensingConfig = LicensingConfiguration.AlbeNorProduction;
            _license = new LicenseManager(
                WindowsLicenseStoreFactory.Create(paths),
                licensingConfig,
                activation: new LemonSqueezyActivationService(licensingConfig),
                verifier: new LemonSqueezyLicenseVerifier(licensingConfig),
                logger: m => _log.Info(m));

            // Analytics: bound in, opted out by default, owned outside the removable data.
            var analyticsMode = AnalyticsModeResolver.Resolve(paths.AnalyticsModeSetting, paths.IsRedirected);
            // The version is the informational version up to the first '+', dropping any build
            // metadata suffix; "1.4.0+abc" becomes "1.4.0". A missing attribute reports "unknown".
            var analytics = new AnalyticsClient(
                AnalyticsConfiguration.AlbeNorProduction.WithQaOverride(analyticsMode, paths.AnalyticsEndpointOverride),
                analyticsMode,
                WindowsAnalyticsStoreFactory.Create(paths, analyticsMode),
                new HttpAnalyticsTransport(),
                typeof(App).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()
                    ?.InformationalVersion.Split('+')[0] ?? "unknown",
                paths.Channel);

            // Automatic backups: constructed before the Settings screen so its "pause" wire
            // can close over a live instance.
            var backups = new BackupManager(paths, store, preLoadSettings, settingsStore, TimeProvider.System, logger: m => _log.Info(m));

            var services = new AppServices(
                store, resources, _coordinator, settingsStore, preLoadSettings, paths,
                new ShellLauncher(),
                new DialogService(new CandidateFinder()),
                new WpfClipboardService(),
                new Mvvm.WpfDispatcher(),
                new DebouncedSaver(TimeSpan.FromMilliseconds(600)),
                TimeProvider.System,
                backups: backups,
                lifecycle: new AppLifecycle(this),
                imports: new RenreVexImportManager(new RenreVexImporter(store, resources, new WindowsVolumeCatalog()), paths, TimeProvider.System),
                license: _license,
                updates: new UpdateChecker(),
                analytics: analytics);

            var shell = new ShellViewModel(services);
            // Initialize runs before the toast is shown so the notice lands on a ready shell.
            shell.Initialize();
            if (restoreNotice is not null) shell.Toast.Show(restoreNotice);

            var window = new MainWindow(shell, services);
            MainWindow = window;

            // Analytics must never delay first paint: counted once the window is up.
            bool launchCounted = false;
            // ContentRendered can fire more than once; the flag keeps the launch count to one,
            // while validation and the backup check run on every firing.
            window.ContentRendered += async (_, _) =>
            {
                if (!launchCounted) { launchCounted = true; _ = Task.Run(() => analytics.RecordLaunchAsync()); }

                // Validation starts about 1.5 s after render and the backup check about 5.5 s
                // after, so neither competes with the first paint.
                await Task.Delay(1500);
                shell.StartBackgroundValidation();

                // Let first paint and the startup validation finish before reading backup
                // history or choosing whether to write a new backup.
                await Task.Delay(4000);
                _ = Task.Run(() => backups.RunAutomaticIfDue());
            };

            window.Show();
        }

        protected override void OnExit(ExitEventArgs e)
        {
            // Disposed only when startup got far enough to create them; an early Shutdown leaves
            // them null.
            _coordinator?.Dispose();
            _license?.Dispose();
            base.OnExit(e);
        }

        private void OnUnhandled(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            _log?.Error("Unhandled UI exception", e.Exception);
            MessageBox.Show("AlbeNor hit an unexpected problem. Your data is safe. Details were saved to the log.",
                "AlbeNor", MessageBoxButton.OK, MessageBoxImage.Warning);
            // Marking the exception handled keeps the process alive after the message; the app
            // continues in whatever state the failed handler left.
            e.Handled = true;
        }
    }

    // Restart goes through the running executable when there is one, so a relaunch still works if
    // the app is later run from a different location.
    public sealed class AppLifecycle(App app) : IAppLifecycle
    {
        public void ApplyTheme(string mode) => Theme.ThemeManager.Apply(mode);
        public void ApplyAccent(string accent, string customAccent) => Theme.ThemeManager.ApplyAccent(accent, customAccent);
        public void Restart()
        {
            var exe = Environment.ProcessPath;
            // With no process path the relaunch is skipped but the app still shuts down.
            if (exe is not null) Process.Start(new ProcessStartInfo(exe) { UseShellExecute = true });
            app.Shutdown();
        }
    }

    // Startup and diagnostics. Best-effort throughout: a full disk must not take the app down.
    // Atomic append: concurrent writers - the UI thread, the coordinator and the backup
    // manager all log - each lose a line under FileMode.Append.
    public sealed class AppLog(string directory)
    {
        public void Info(string message) => Write("INFO", message);
        /// <summary>
        /// HResult is printed as eight hex digits, e.g. 0x80070005, so codes can be compared across
        /// entries.
        /// </summary>
        public void Error(string message, Exception exception) => Write("ERROR",
            $"{message}: {exception.GetType().FullName} hr=0x{exception.HResult:X8}{Environment.NewLine}{exception.StackTrace}");

        private void Write(string level, string message)
        {
            try
            {
                // The shared service touches ONE file, so per-day file names are kept.
                var file = Path.Combine(directory, $"albenor-{DateTime.Now:yyyyMMdd}.log");
                AppDataWriter.AppendLine(file, $"{DateTime.Now:HH:mm:ss.fff} {level} {message}");
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
    }
}
