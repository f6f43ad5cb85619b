/*
 * Backs the settings window: theme, accent colour with a custom HSV picker, double-click
 * behaviour, vault import, licensing, update checks, backups and diagnostics. Preference changes
 * write into the shared settings object on AppServices, are saved through SettingsStore, and
 * Lifecycle applies theme and accent to open windows at once. One busy flag gates the long-running
 * commands, and the IsBusy setter re-evaluates their availability through RaiseCommands. The
 * custom accent lives in three HSV fields apart from the stored hex. Slider drags apply live
 * without saving until CommitCustomAccent runs. The Imported, LicenseChanged and CloseRequested
 * events tell the host what happened.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Media;
using System.Windows.Input;
using AlbeNor.App.Mvvm;
using AlbeNor.App.Services;
using AlbeNor.App.Theme;
using AlbeNor.Core.Abstractions;
using AlbeNor.Core.Services;
using AlbeNor.Data;
using AlbeNor.Import.RenreVex;
using AlbeNor.Licensing;

namespace AlbeNor.App.ViewModels;

public sealed class SettingsViewModel : ObservableObject
{
    /// <summary>
    /// Seven stops at hue 0, 60 and so on up to 360, each placed at offset hue/360, so hue 180 sits
    /// at 0.5. Built once as a static and frozen by MakeGradient, so every instance shares the same
    /// brush.
    /// </summary>
    private static readonly Brush WheelBrush = MakeGradient(
        new[] { 0, 60, 120, 180, 240, 300, 360 }.Select(h => (h / 360d, AccentPalette.FromHsv(h, 1.0, 1.0))));

    // The website's live version of each page is opened rather than a bundled copy that can
    // drift. The address below covers anything those pages don't.
    public static readonly IReadOnlyDictionary<string, string> LegalPages =
        new Dictionary<string, string>
        {
            ["privacy"] = "https://product-site.example/privacy",
            ["terms"] = "https://product-site.example/terms",
            ["support"] = "https://product-site.example/support",
        };

    public const string SupportEmail = "support@product-site.example";

    private readonly AppServices _services;
    /// <summary>
    /// Null hides the message line, because HasLicenseMessage is derived from it.
    /// </summary>
    private string? _licenseMessage;
    /// <summary>
    /// Starts empty, so ActivateCommand stays disabled until a key is typed. It is cleared again
    /// after a successful activation.
    /// </summary>
    private string _licenseKey = "";
    private string? _updateMessage;

    /// <summary>
    /// The backup picked in the list. RestoreCommand is enabled only while this is non-null and
    /// nothing is busy.
    /// </summary>
    private BackupItemViewModel? _selected;
    /// <summary>
    /// One flag shared by backup, restore, import, activation, deactivation and update checks, so
    /// only one of them runs at a time.
    /// </summary>
    private bool _busy;

    /// <summary>
    /// Goes true once diagnostics are copied; nothing in this class sets it back.
    /// </summary>
    private bool _copied;

    // The shipped accents, in palette order. Custom sits in its own slot below.
    public IReadOnlyList<AccentChoiceViewModel> AccentChoices { get; private set; } = Array.Empty<AccentChoiceViewModel>();
    /// <summary>
    /// The shipped accents followed by Custom, so swatch and selection refreshes reach every choice
    /// in one loop.
    /// </summary>
    public IReadOnlyList<AccentChoiceViewModel> AllAccentChoices { get; private set; } = Array.Empty<AccentChoiceViewModel>();

    /// <summary>
    /// Cleared and refilled by RefreshBackups rather than patched item by item.
    /// </summary>
    public ObservableCollection<BackupItemViewModel> Backups { get; } = new();

    // The wheel works in HSV (Hue 0-360, Saturation/Brightness 0-100). Keeping these separate
    // from the stored hex lets the hue track survive a round trip through RGB without jumping.
    private double _hue;
    private double _saturation;
    private double _brightness;
    /// <summary>
    /// True while the picker has changed CustomAccent in memory but not saved it.
    /// CommitCustomAccent saves and clears it, and Commit clears it because its own save persists
    /// the edit too.
    /// </summary>
    private bool _customDirty;

    private string? _importResult;

    /// <summary>
    /// Order matters here: RefreshBackups calls RaiseCommands, which casts ActivateCommand and
    /// DeactivateCommand, so InitLicense must assign those first or the casts would hit null.
    /// InitAccents must run before anything reads CustomChoice.
    /// </summary>
    public SettingsViewModel(AppServices services)
    {
        _services = services;
        BackupNowCommand = new RelayCommand(() => BackupNowAsync(), () => !_busy);
        RestoreCommand = new RelayCommand(RestoreSelected, () => _selected is not null && !_busy);
        ChangeFolderCommand = new RelayCommand(ChangeFolder);
        // Disabled when backups already use the default folder, because there is nothing to switch
        // back to.
        UseDefaultFolderCommand = new RelayCommand(UseDefaultFolder, () => !_services.Backups.IsDefaultFolder);
        // Enabled only while the folder exists on disk. This is re-checked each time RaiseCommands
        // runs.
        OpenFolderCommand = new RelayCommand(() => _services.Launcher.OpenPath(_services.Backups.Folder),
            () => Directory.Exists(_services.Backups.Folder));
        CopyDiagnosticsCommand = new RelayCommand(CopyDiagnostics);
        ImportCommand = new RelayCommand(() => ImportAsync(null), () => CanImport);
        // A cancelled picker returns null and nothing happens. Unlike ImportCommand, this needs
        // only an importer and an idle state, not a vault found in its usual place.
        ImportFromFileCommand = new RelayCommand(() => { if (PickVault() is { } picked) ImportAsync(picked); },
            () => _services.Imports is not null && !_busy);
        CloseCommand = new RelayCommand(() => CloseRequested?.Invoke());
        InitLicense();
        InitAccents();
        RefreshBackups();
    }

    public event Action? CloseRequested;
    public event Action? Imported;
    public event Action? LicenseChanged;

    /// <summary>
    /// Radio-button pattern: the setter ignores false, so the button being unchecked writes nothing
    /// and only the newly checked one calls SetTheme.
    /// </summary>
    public bool IsThemeSystem
    {
        get => Theme == "System";
        set { if (value) SetTheme("System"); }
    }

    public bool IsThemeLight
    {
        get => Theme == "Light";
        set { if (value) SetTheme("Light"); }
    }

    public bool IsThemeDark
    {
        get => Theme == "Dark";
        set { if (value) SetTheme("Dark"); }
    }

    private string Theme => _services.Settings.Theme;

    /// <summary>
    /// Returns early when the mode is unchanged, which avoids a needless save. Otherwise it saves,
    /// applies the theme live, and raises all three flags so the other radio buttons uncheck.
    /// </summary>
    private void SetTheme(string mode)
    {
        if (_services.Settings.Theme == mode) return;
        _services.Settings.Theme = mode;
        _services.SettingsStore.Save(_services.Settings);
        _services.Lifecycle.ApplyTheme(mode);
        Raise(nameof(IsThemeSystem));
        Raise(nameof(IsThemeLight));
        Raise(nameof(IsThemeDark));
        // The shipped swatches carry their own per-theme pair; only Custom's legibility note can change.
        foreach (var choice in AllAccentChoices) choice.RefreshSwatch();
        Raise(nameof(CustomAdjustedNote));
    }

    public AccentChoiceViewModel CustomChoice { get; private set; } = null!;

    /// <summary>
    /// Custom is appended after the palette and holds placeholder hex values. The colour it
    /// actually shows comes from the picker fields, not from that option.
    /// </summary>
    private void InitAccents()
    {
        AccentChoices = AccentPalette.All.Select(a => new AccentChoiceViewModel(a, this)).ToList();
        CustomChoice = new AccentChoiceViewModel(new AccentOption("Custom", "Custom", "#000000", "#000000"), this);
        AllAccentChoices = [.. AccentChoices, CustomChoice];

        // The wheel starts wherever the stored custom pick sits. Seeding it from the CURRENT accent
        // instead would jump the moment you pick Custom: the accent is not the colour Custom stores.
        LoadCustomPicker(AccentPalette.TryParseHex(_services.Settings.CustomAccent, out var stored) ? stored : StartingCustomColor());
    }

    // Only reached when no custom colour has ever been stored, so it is the right default start
    // and never a colour the user actually chose.
    private Color StartingCustomColor() =>
        AccentPalette.Resolve(_services.Settings.Accent, _services.Settings.CustomAccent, ThemeManager.IsDark).Accent;

    /// <summary>
    /// ToHsv gives saturation and value as 0-1 fractions, which are scaled to the 0-100 slider
    /// range, so 0.5 becomes 50. Hue stays 0-360. Nothing is raised here; the callers raise through
    /// RaiseAccentState, or need none at construction.
    /// </summary>
    private void LoadCustomPicker(Color c)
    {
        var (h, s, v) = AccentPalette.ToHsv(c);
        _hue = h;
        _saturation = s;
        _brightness = v;
        _saturation *= 100;
        _brightness *= 100;
    }

    /// <summary>
    /// A stored key of Custom, in any case, counts only if CustomAccent parses as hex. Otherwise
    /// Find maps the stored key to a palette entry and its Key is returned.
    /// </summary>
    public string SelectedAccent
    {
        get
        {
            if (string.Equals(_services.Settings.Accent, "Custom", StringComparison.OrdinalIgnoreCase)
                && AccentPalette.TryParseHex(_services.Settings.CustomAccent, out _)) return "Custom";
            return AccentPalette.Find(_services.Settings.Accent).Key;
        }
    }

    public string SelectedAccentName => SelectedAccent == "Custom"
        ? "Custom"
        : AccentPalette.Find(_services.Settings.Accent).Name;

    public bool IsCustomAccent => SelectedAccent == "Custom";

    /// <summary>
    /// For Custom, a stored hex reloads the picker. Otherwise the current picker colour is written
    /// as the stored hex, so SelectedAccent reads Custom after Commit. Palette keys are normalised
    /// by Find first, and an unchanged key, compared ordinally, writes nothing.
    /// </summary>
    public void SetAccent(string key)
    {
        if (string.Equals(key, "Custom", StringComparison.OrdinalIgnoreCase))
        {
            if (AccentPalette.TryParseHex(_services.Settings.CustomAccent, out var stored)) LoadCustomPicker(stored);
            else _services.Settings.CustomAccent = AccentPalette.ToHex(CurrentPickerColor());
            Commit("Custom");
            return;
        }

        var found = AccentPalette.Find(key).Key;
        if (string.Equals(_services.Settings.Accent, found, StringComparison.Ordinal)) return;
        Commit(found);
    }

    /// <summary>
    /// Clears the dirty flag because the save below persists any pending picker edit as well.
    /// </summary>
    private void Commit(string accentKey)
    {
        _services.Settings.Accent = accentKey;
        _customDirty = false;
        _services.SettingsStore.Save(_services.Settings);
        // Re-skin this already-open window live rather than waiting for a restart.
        _services.Lifecycle.ApplyAccent(accentKey, _services.Settings.CustomAccent);
        RaiseAccentState();
    }

    /// <summary>
    /// An accent switch can change every picker-derived value, so all of them are raised. Only
    /// Custom's swatch is refreshed, but the selected mark is refreshed on every choice so the old
    /// one clears.
    /// </summary>
    private void RaiseAccentState()
    {
        Raise(nameof(SelectedAccent));
        Raise(nameof(SelectedAccentName));
        Raise(nameof(IsCustomAccent));
        Raise(nameof(Hue));
        Raise(nameof(Saturation));
        Raise(nameof(Brightness));
        Raise(nameof(CustomHex));
        Raise(nameof(SaturationBrush));
        Raise(nameof(BrightnessBrush));
        Raise(nameof(CustomAdjustedNote));
        CustomChoice.RefreshSwatch();
        foreach (var choice in AllAccentChoices) choice.RefreshSelected();
    }

    public double Hue
    {
        get => _hue;
        set => SetPicker(ref _hue, value, 360);
    }

    public double Saturation
    {
        get => _saturation;
        set => SetPicker(ref _saturation, value, 100);
    }

    public double Brightness
    {
        get => _brightness;
        set => SetPicker(ref _brightness, value, 100);
    }

    /// <summary>
    /// Clamps into range, so a Hue of 400 becomes 360 and a Saturation of -5 becomes 0. Changes
    /// under 0.0001 are ignored, so a binding that echoes the same value does not re-apply the
    /// accent. Accepted changes apply live but are not saved.
    /// </summary>
    private void SetPicker(ref double field, double value, double max)
    {
        value = Math.Clamp(value, 0, max);
        if (Math.Abs(field - value) < 0.0001) return;
        field = value;
        ApplyPicker(save: false);
    }

    /// <summary>
    /// Divides saturation and brightness back to the 0-1 fractions that FromHsv takes.
    /// </summary>
    private Color CurrentPickerColor() => AccentPalette.FromHsv(_hue, _saturation / 100, _brightness / 100);

    // save=false while a slider is still being dragged, so the settings file is rewritten once on
    // release rather than many times a second.
    private void ApplyPicker(bool save)
    {
        _services.Settings.CustomAccent = AccentPalette.ToHex(CurrentPickerColor());
        _services.Settings.Accent = "Custom";
        _customDirty = !save;
        if (save) _services.SettingsStore.Save(_services.Settings);
        _services.Lifecycle.ApplyAccent("Custom", _services.Settings.CustomAccent);
        RaiseAccentState();
    }

    /// <summary>
    /// Writes nothing unless a picker edit is pending, so calling it repeatedly is harmless.
    /// </summary>
    public void CommitCustomAccent()
    {
        if (!_customDirty) return;
        _customDirty = false;
        _services.SettingsStore.Save(_services.Settings);
    }

    /// <summary>
    /// The getter is rebuilt from the HSV fields rather than echoing what was typed. Invalid text
    /// re-raises the property so the box shows the current colour again. Valid text reloads the
    /// picker and saves at once, since one typed value is a single edit.
    /// </summary>
    public string CustomHex
    {
        get => AccentPalette.ToHex(CurrentPickerColor());
        set
        {
            if (!AccentPalette.TryParseHex(value, out var c)) { Raise(nameof(CustomHex)); return; }
            LoadCustomPicker(c);
            ApplyPicker(save: true);
        }
    }

    /// <summary>
    /// When Custom is not selected, the swatch shows the full hue track instead of a single colour.
    /// </summary>
    public Brush CustomSwatch => IsCustomAccent ? new SolidColorBrush(CurrentPickerColor()) : HueBrush;

    // The hue track never changes, so it is built once.
    public Brush HueBrush => WheelBrush;
    /// <summary>
    /// Goes from grey (saturation 0) to full saturation at the current hue and brightness. A new
    /// frozen brush is built on each read, and RaiseAccentState prompts that re-read.
    /// </summary>
    public Brush SaturationBrush => MakeGradient(new[]
    {
        (0.0, AccentPalette.FromHsv(_hue, 0, _brightness / 100)),
        (1.0, AccentPalette.FromHsv(_hue, 1, _brightness / 100)),
    });
    /// <summary>
    /// Goes from black to the current hue and saturation at full brightness.
    /// </summary>
    public Brush BrightnessBrush => MakeGradient(new[]
    {
        (0.0, Colors.Black),
        (1.0, AccentPalette.FromHsv(_hue, _saturation / 100, 1)),
    });

    /// <summary>
    /// Horizontal, from left to right. Freezing makes the brush immutable, which lets WPF share it
    /// freely.
    /// </summary>
    private static Brush MakeGradient(IEnumerable<(double Offset, Color Color)> stops)
    {
        var brush = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(1, 0) };
        foreach (var (offset, color) in stops) brush.GradientStops.Add(new GradientStop(color, offset));
        brush.Freeze();
        return brush;
    }

    // Some picked colours are not legible in the current theme, so a readable variant is shown
    // instead; this says which one.
    public string CustomAdjustedNote
    {
        // Empty unless Custom is selected and the theme-approved colour differs from the picked
        // one.
        get
        {
            if (!IsCustomAccent) return "";
            var picked = CurrentPickerColor();
            var approved = AccentPalette.ResolveCustom(picked, ThemeManager.IsDark).Accent;
            return approved == picked
                ? ""
                : $"Shown as {AccentPalette.ToHex(approved)} in this theme so text stays readable.";
        }
    }

    // Exactly one is checked. Open is the default.
    public bool OpenOnDoubleClick
    {
        // Any value other than ShowInFolder, including null, counts as open, which keeps exactly
        // one of the two true.
        get => _services.Settings.DoubleClickFileAction != "ShowInFolder";
        set { if (value) SetDoubleClick("OpenFile"); }
    }

    public bool ShowInFolderOnDoubleClick
    {
        get => _services.Settings.DoubleClickFileAction == "ShowInFolder";
        set { if (value) SetDoubleClick("ShowInFolder"); }
    }

    /// <summary>
    /// The early return skips saving when the choice is unchanged. Both flags are raised so the
    /// other radio button unchecks.
    /// </summary>
    private void SetDoubleClick(string action)
    {
        if (_services.Settings.DoubleClickFileAction == action) return;
        _services.Settings.DoubleClickFileAction = action;
        _services.SettingsStore.Save(_services.Settings);
        Raise(nameof(OpenOnDoubleClick));
        Raise(nameof(ShowInFolderOnDoubleClick));
    }

    public ICommand ImportCommand { get; }
    // Lets the person pick a vault file by hand when none is found in its usual place.
    public ICommand ImportFromFileCommand { get; }

    /// <summary>
    /// The import section shows only when an importer service exists.
    /// </summary>
    public bool ShowImport => _services.Imports is not null;

    // The button with no file picked only works when a vault is found on its own.
    public bool CanImport => _services.Imports?.FindVault() is not null && !_busy;

    /// <summary>
    /// FindVault runs again on each read, so the hint follows whatever is currently on disk.
    /// </summary>
    public string ImportHint => _services.Imports?.FindVault() is null
        ? "No RenreVex vault was found in its usual place. Choose a vault file to import from."
        : "A RenreVex vault was found on this computer. It is only read, never changed.";

    public string? ImportResult
    {
        get => _importResult;
        // HasImportResult is raised only when the text actually changes.
        private set { if (Set(ref _importResult, value)) Raise(nameof(HasImportResult)); }
    }

    public bool HasImportResult => ImportResult is not null;

    /// <summary>
    /// FirstOrDefault yields null when the picker returns no files, for example when it is
    /// cancelled.
    /// </summary>
    private string? PickVault()
        => _services.Dialogs.PickFiles("Choose a RenreVex vault file").FirstOrDefault();

    // A null path imports the vault found in its usual place.
    public async Task ImportAsync(string? vaultPath)
    {
        // With no importer or no vault found, it returns before setting busy, so nothing flips.
        if (_services.Imports is null) return;
        vaultPath ??= _services.Imports.FindVault();
        if (vaultPath is null) return;

        // The returns inside the try still run the finally, so busy clears on read failure, on a
        // declined confirmation, and on success.
        IsBusy = true;
        try
        {
            // Reading the vault runs off the UI thread. Nothing is written until the person
            // agrees to the confirmation below.
            ImportPreview preview;
            try
            {
                preview = await Task.Run(() => _services.Imports.Preview(vaultPath));
            }
            catch (Exception ex) when (ex is Microsoft.Data.Sqlite.SqliteException or IOException
                or UnauthorizedAccessException)
            {
                ImportResult = "That file could not be read as a RenreVex vault. Nothing was changed.";
                return;
            }

            // Notes and snippets are counted together: a total of 1 reads as "1 note or snippet",
            // while 0 or 3 read as "0 notes and snippets" or "3 notes and snippets".
            var notes = preview.Notes + preview.Snippets;
            if (!_services.Dialogs.Confirm(
                    "Import from RenreVex",
                    $"Found {preview.Keys} Keys with {preview.Files} files, {preview.Links} links and " +
                    $"{(notes == 1 ? "1 note or snippet" : $"{notes} notes and snippets")}.\n\n" +
                    "They are added as new Spaces. Files that can no longer be found are kept and " +
                    "shown as File unavailable so you can find them again. Tags are not imported. " +
                    "Your RenreVex data is not changed.",
                    "Import"))
            {
                return;
            }

            // The write also runs off the UI thread. Imported is queued through Ui.Post rather
            // than invoked inline.
            var (report, reportPath) = await Task.Run(() => _services.Imports.Import(vaultPath));
            _services.Ui.Post(() => Imported?.Invoke());
            // TrimEnd drops trailing whitespace from the counts so the report path follows on the
            // next line.
            ImportResult = report.RenderCounts().TrimEnd() + "\nFull report: " + reportPath;
            if (_services.Dialogs.Confirm("Import finished", report.RenderCounts() + "\nOpen the full report?", "Open report"))
                _services.Launcher.OpenPath(reportPath);
        }
        finally
        {
            IsBusy = false;
        }
    }

    public bool ShowLicense => _services.License is not null;

    /// <summary>
    /// Trial uses the singular only for exactly one day left. Any mode other than Trial or Licensed
    /// gets the trial-ended text.
    /// </summary>
    public string LicenseSummary => _services.License is null ? "" : _services.License.Current.Mode switch
    {
        LicenseMode.Trial => _services.License.Current.TrialDaysRemaining is 1 ? "Trial: 1 day left. Everything is unlocked." : $"Trial: {_services.License.Current.TrialDaysRemaining} days left. Everything is unlocked.",
        LicenseMode.Licensed => "Licensed. Thank you! AlbeNor is unlocked for good.",
        _ => "Your trial has ended. Your Spaces are safe. Buy AlbeNor or enter a license to keep using it.",
    };

    public bool IsLicensed => _services.License?.Current.Mode is LicenseMode.Licensed;

    public string? LicenseMessage
    {
        get => _licenseMessage;
        private set { if (Set(ref _licenseMessage, value)) Raise(nameof(HasLicenseMessage)); }
    }

    public bool HasLicenseMessage => LicenseMessage is not null;

    public string LicenseKey
    {
        get => _licenseKey;
        // A changed key re-evaluates ActivateCommand, whose enabled state depends on the key being
        // non-blank.
        set { if (Set(ref _licenseKey, value)) ((RelayCommand)ActivateCommand).RaiseCanExecuteChanged(); }
    }

    public ICommand ActivateCommand { get; private set; } = null!;
    public ICommand DeactivateCommand { get; private set; } = null!;
    /// <summary>
    /// A fresh command is built on each read, enabled only when a purchase URL exists.
    /// </summary>
    public ICommand BuyCommand => new RelayCommand(
        () => { var url = _services.License?.PurchaseUrl; if (url is not null) _services.Launcher.OpenUrl(url); },
        () => CanBuy);

    // Opens the website's live page, not a bundled one.
    public ICommand OpenLegalCommand => new RelayCommand(page =>
    {
        // Names that are not in LegalPages, or parameters that are not strings, are ignored.
        if (page is string name && LegalPages.TryGetValue(name, out var url)) _services.Launcher.OpenUrl(url);
    });

    public bool CanBuy => !string.IsNullOrWhiteSpace(_services.License?.PurchaseUrl);

    // Surfaced before the user buys, so the device limit isn't a surprise at the second PC.
    public string LicenseDeviceNote
        => $"One license works on up to {_services.License?.MaxDevices ?? 3} of your PCs.";

    /// <summary>
    /// Kept apart from the constructor's other commands, but it runs before RefreshBackups so
    /// RaiseCommands finds both commands set.
    /// </summary>
    private void InitLicense()
    {
        ActivateCommand = new RelayCommand(() => ActivateAsync(), () => !_busy && !string.IsNullOrWhiteSpace(_licenseKey));
        DeactivateCommand = new RelayCommand(() => DeactivateAsync(), () => !_busy && IsLicensed);
    }

    /// <summary>
    /// Any outcome that is not listed falls through to the connection message. Only four outcomes
    /// are recorded to analytics; a null analytics service skips recording.
    /// </summary>
    public async Task ActivateAsync()
    {
        if (_services.License is null) return;
        IsBusy = true;
        try
        {
            var outcome = await _services.License.ActivateAsync(LicenseKey);
            LicenseMessage = outcome switch
            {
                ActivationOutcome.Activated => "Activated. AlbeNor is unlocked.",
                ActivationOutcome.InvalidLicense => "That license key wasn't recognised. Check it and try again.",
                ActivationOutcome.WrongProduct => "That license is for a different product.",
                ActivationOutcome.DeviceLimitReached => $"This license is already on {_services.License.MaxDevices} PCs. Release one of them first, then try again.",
                ActivationOutcome.ServiceNotConfigured => "Activation isn't set up in this build yet.",
                _ => "Couldn't reach the license service. Check your internet connection and try again.",
            };
            // Clearing the key through the property also disables Activate again. LicenseChanged
            // lets the host react to the unlock.
            if (outcome is ActivationOutcome.Activated) { LicenseKey = ""; LicenseChanged?.Invoke(); }
            // Telemetry outside the I/O above, fire-and-forget, after the outcome is already shown.
            switch (outcome)
            {
                case ActivationOutcome.Activated:
                    _ = _services.Analytics?.RecordLicenseActivationSucceededAsync();
                    break;
                case ActivationOutcome.InvalidLicense:
                    _ = _services.Analytics?.RecordLicenseActivationFailedAsync("invalid_license");
                    break;
                case ActivationOutcome.WrongProduct:
                    _ = _services.Analytics?.RecordLicenseActivationFailedAsync("wrong_product");
                    break;
                case ActivationOutcome.DeviceLimitReached:
                    _ = _services.Analytics?.RecordLicenseActivationFailedAsync("device_limit_reached");
                    break;
            }
            RaiseLicense();
        }
        finally { IsBusy = false; }
    }

    /// <summary>
    /// The confirmation comes before busy is set, so declining changes nothing. On failure only the
    /// message changes, and LicenseChanged is not raised.
    /// </summary>
    public async Task DeactivateAsync()
    {
        if (_services.License is null) return;
        if (!_services.Dialogs.Confirm(
            "Release this PC",
            "This frees one of your license's PCs so you can use it elsewhere. AlbeNor on this PC will be locked until you enter a license again. Your data is not changed.",
            "Release"))
        {
            return;
        }
        IsBusy = true;
        try
        {
            var ok = await _services.License.DeactivateAsync();
            LicenseMessage = ok ? "This PC was released." : "Couldn't release this PC (no connection?). Nothing was changed.";
            if (ok) { LicenseChanged?.Invoke(); _services.Analytics?.RecordLicenseDeactivatedAsync(); }
            RaiseLicense();
        }
        finally { IsBusy = false; }
    }

    /// <summary>
    /// Refreshes the license text, the licensed flag, the buy availability and every command's
    /// enabled state after an activation or release.
    /// </summary>
    private void RaiseLicense()
    {
        Raise(nameof(LicenseSummary)); Raise(nameof(IsLicensed)); Raise(nameof(CanBuy)); RaiseCommands();
    }

    /// <summary>
    /// Needs an update service that also reports itself as configured.
    /// </summary>
    public bool ShowUpdates => _services.Updates is { IsConfigured: true };

    public string? UpdateMessage
    {
        get => _updateMessage;
        private set { if (Set(ref _updateMessage, value)) Raise(nameof(HasUpdateMessage)); }
    }

    public bool HasUpdateMessage => UpdateMessage is not null;

    public ICommand CheckUpdatesCommand
        => new RelayCommand(() => CheckUpdatesAsync(), () => !_busy);

    public async Task CheckUpdatesAsync()
    {
        if (_services.Updates is null) return;
        IsBusy = true;
        try
        {
            // Compares against this assembly's version, or 0.0 when none is set.
            var current = typeof(SettingsViewModel).Assembly.GetName().Version ?? new Version(0, 0);
            var result = await _services.Updates.CheckAsync(current);
            switch (result.Status)
            {
                case UpdateStatus.UpToDate:
                    UpdateMessage = "You have the latest version.";
                    break;
                case UpdateStatus.Available:
                    // Never install silently: say what is there and let the person choose,
                    // then open the download page.
                    UpdateMessage = "Version " + result.LatestVersion + " is available.";
                    if (_services.Dialogs.Confirm("Update available",
                        "AlbeNor " + result.LatestVersion + " is available. Open the download page?", "Open"))
                        _services.Launcher.OpenUrl(result.DownloadUrl);
                    break;
                // Any status other than UpToDate or Available ends up here.
                default:
                    UpdateMessage = "Couldn't check for updates right now.";
                    break;
            }
        }
        finally { IsBusy = false; }
    }

    public bool HasBackups => Backups.Count > 0;
    public string BackupFolder => _services.Backups.Folder;

    /// <summary>
    /// Side effects run only on a real change. CanImport is raised separately because it is a plain
    /// property, not a command.
    /// </summary>
    public bool IsBusy
    {
        get => _busy;
        private set
        {
            if (!Set(ref _busy, value)) return;
            RaiseCommands();
            Raise(nameof(CanImport));
        }
    }

    public BackupItemViewModel? SelectedBackup
    {
        get => _selected;
        set { if (Set(ref _selected, value)) ((RelayCommand)RestoreCommand).RaiseCanExecuteChanged(); }
    }

    public string LastBackupText
    {
        get
        {
            var last = _services.Backups.LastBackupUtc;
            // Null means no backup has been recorded yet.
            if (last is null) return "No backup yet. AlbeNor makes one automatically about once a day.";
            return "Last backup: " + Describe(last.Value);
        }
    }

    /// <summary>
    /// Converts to local time and compares calendar dates with the clock's local now. A backup from
    /// earlier today reads as "today at 9:05 AM", one from the day before reads as "yesterday at
    /// ...", and anything older uses the month-and-day form.
    /// </summary>
    private string Describe(DateTimeOffset utc)
    {
        var local = utc.ToLocalTime();
        var now = _services.Time.GetLocalNow();
        var time = local.ToString("h:mm tt", System.Globalization.CultureInfo.CurrentCulture);
        if (local.Date == now.Date) return "today at " + time;
        if (local.Date == now.Date.AddDays(-1)) return "yesterday at " + time;
        return local.ToString("MMM d", System.Globalization.CultureInfo.CurrentCulture) + " at " + time;
    }

    public string? BackupProblem => _services.Backups.LastProblem;
    public bool HasBackupProblem => BackupProblem is not null;

    public ICommand BackupNowCommand { get; }
    public ICommand RestoreCommand { get; }
    public ICommand ChangeFolderCommand { get; }
    public ICommand UseDefaultFolderCommand { get; }

    public ICommand OpenFolderCommand { get; }

    /// <summary>
    /// BackupNow runs on a worker thread. The refresh is posted back through Ui.Post because it
    /// rewrites the bound Backups collection.
    /// </summary>
    public async Task BackupNowAsync()
    {
        IsBusy = true;
        try
        {
            await Task.Run(() => _services.Backups.BackupNow());
            _services.Ui.Post(RefreshBackups);
        }
        finally { IsBusy = false; }
    }

    /// <summary>
    /// Rebuilds the whole list and re-raises every backup-derived property, because the folder, the
    /// last backup and the problem text can all change together.
    /// </summary>
    public void RefreshBackups()
    {
        Backups.Clear();
        foreach (var info in _services.Backups.List()) Backups.Add(new BackupItemViewModel(info));
        Raise(nameof(HasBackups));
        Raise(nameof(BackupFolder));
        Raise(nameof(LastBackupText));
        Raise(nameof(BackupProblem));
        Raise(nameof(HasBackupProblem));
        RaiseCommands();
    }

    /// <summary>
    /// A cancelled or blank folder choice leaves the setting untouched.
    /// </summary>
    private void ChangeFolder()
    {
        var picked = _services.Dialogs.PickFolder("Choose where AlbeNor keeps backups");
        if (string.IsNullOrWhiteSpace(picked)) return;
        _services.Backups.SetFolder(picked);
        RefreshBackups();
    }

    /// <summary>
    /// Passes null to SetFolder, which this class uses to switch back to the default folder.
    /// </summary>
    private void UseDefaultFolder()
    {
        _services.Backups.SetFolder(null);
        RefreshBackups();
    }

    /// <summary>
    /// Asks first; declining returns before anything is staged.
    /// </summary>
    private void RestoreSelected()
    {
        if (_selected is null) return;

        if (!_services.Dialogs.Confirm(
            "Restore this backup?",
            $"AlbeNor will go back to how your Spaces were on {_selected.When}, and restart to finish. "
            + "Your current data is saved first as a safety copy. Your files are not touched.",
            "Restore and restart"))
        {
            return;
        }

        // The restore is only staged here; the actual swap happens at the next launch, before
        // anything opens the database, so restarting keeps it in the normal startup path.
        switch (_services.Backups.StageRestore(_selected.Info))
        {
            // Only a successful stage restarts the app; every other result leaves it running with
            // a message.
            case RestoreStageResult.Staged:
                _services.Lifecycle.Restart();
                break;

            case RestoreStageResult.Damaged:
                _services.Dialogs.ShowMessage("Can't restore that",
                    "That backup can't be read. It may be damaged. Nothing was changed.");
                break;

            case RestoreStageResult.NewerVersion:
                _services.Dialogs.ShowMessage("Can't restore that",
                    "That backup was made by a newer version of AlbeNor. Update AlbeNor to restore it. Nothing was changed.");
                break;

            // Any result not listed above gets the generic message.
            default:
                _services.Dialogs.ShowMessage("Can't restore that",
                    "AlbeNor couldn't prepare the restore. Nothing was changed.");
                break;
        }
    }

    /// <summary>
    /// Every command must be a RelayCommand, or these casts throw.
    /// </summary>
    private void RaiseCommands()
    {
        ((RelayCommand)BackupNowCommand).RaiseCanExecuteChanged();
        ((RelayCommand)RestoreCommand).RaiseCanExecuteChanged();
        ((RelayCommand)UseDefaultFolderCommand).RaiseCanExecuteChanged();
        ((RelayCommand)OpenFolderCommand).RaiseCanExecuteChanged();
        ((RelayCommand)ImportCommand).RaiseCanExecuteChanged();
        ((RelayCommand)ImportFromFileCommand).RaiseCanExecuteChanged();
        ((RelayCommand)ActivateCommand).RaiseCanExecuteChanged();
        ((RelayCommand)DeactivateCommand).RaiseCanExecuteChanged();
    }

    public string VersionText => "AlbeNor " + Version;

    // The informational version without its build metadata suffix, else the assembly version.
    private static string Version
    {
        get
        {
            var asm = typeof(SettingsViewModel).Assembly;
            var info = asm.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
            if (!string.IsNullOrWhiteSpace(info)) { var plus = info.IndexOf('+'); return plus > 0 ? info[..plus] : info; }
            return asm.GetName().Version?.ToString(3) ?? "dev";
        }
    }

    /// <summary>
    /// Any channel other than Direct is described as the store version.
    /// </summary>
    public string ChannelText => _services.Paths.Channel == AppChannel.Direct
        ? "Direct download version"
        : "Microsoft Store version";

    public string DataLocation => _services.Paths.DataRoot;

    public bool DiagnosticsCopied
    {
        get => _copied;
        private set => Set(ref _copied, value);
    }

    public ICommand CopyDiagnosticsCommand { get; }
    public ICommand CloseCommand { get; }

    private void CopyDiagnostics()
    {
        // The report receives only whether a backup problem exists, not its text.
        _services.Clipboard.SetText(DiagnosticsReport.Build(Version, _services.Paths, _services.Store.GetDiagnostics(), _services.Settings, _services.Backups.LastProblem is not null));
        DiagnosticsCopied = true;
    }
}
