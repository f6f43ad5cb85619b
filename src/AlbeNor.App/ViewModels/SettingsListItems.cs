/*
 * Small list-item view models for the Settings view. AccentChoiceViewModel holds no selection
 * state of its own: it reads the selected key and custom swatch from its owning SettingsViewModel
 * and sends selection back to it, so the owner must call RefreshSelected or RefreshSwatch when
 * either changes. BackupItemViewModel formats a BackupInfo's time and size for display.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Input;
using AlbeNor.App.Mvvm;
using System.Windows.Media;
using AlbeNor.App.Services;
using AlbeNor.App.Theme;
using AlbeNor.Core.Domain;
using AlbeNor.Data;

namespace AlbeNor.App.ViewModels;

/// <summary>
/// One selectable accent colour in the Settings view.
/// </summary>
public sealed class AccentChoiceViewModel : ObservableObject
{
    private readonly AccentOption _option;
    private readonly SettingsViewModel _owner;

    public AccentChoiceViewModel(AccentOption option, SettingsViewModel owner)
    {
        _option = option;
        _owner = owner;
        // The key goes to the owner, which decides the selection; this item only reports it
        // through IsSelected.
        SelectCommand = new RelayCommand(() => _owner.SetAccent(_option.Key));
    }

    public string Key => _option.Key;
    public string Name => _option.Name;
    public bool IsCustom => _option.Key == "Custom";
    public ICommand SelectCommand { get; }
    public bool IsSelected => _owner.SelectedAccent == _option.Key;

    /// <summary>Tones stay fixed per palette. Custom follows the picked colour everywhere it can be shown.</summary>
    public Brush Swatch =>
        IsCustom
            ? _owner.CustomSwatch
            : new SolidColorBrush((Color)ColorConverter.ConvertFromString(_option.For(ThemeManager.IsDark))!);

    public void RefreshSelected() => Raise(nameof(IsSelected));
    public void RefreshSwatch() => Raise(nameof(Swatch));
}

public sealed class BackupItemViewModel
{
    public BackupItemViewModel(BackupInfo info) => Info = info;
    public BackupInfo Info { get; }

    public string When => Info.CreatedUtc.ToLocalTime().ToString("MMM d, yyyy  h:mm tt", CultureInfo.CurrentCulture);
    /// <summary>
    /// 1,572,864 bytes gives "1.5 MB". Below 1 MiB, integer division rounds down and Math.Max keeps
    /// small files at "1 KB", so 500 bytes reads "1 KB".
    /// </summary>
    public string Size => Info.Bytes >= 1024 * 1024
        ? $"{Info.Bytes / (1024.0 * 1024):0.#} MB"
        : $"{Math.Max(1, Info.Bytes / 1024)} KB";
}
