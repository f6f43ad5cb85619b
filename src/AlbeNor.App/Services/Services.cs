using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using AlbeNor.App.ViewModels;
using AlbeNor.Core.Domain;

namespace AlbeNor.App.Services;

/// <summary>Files and folders, and web addresses, brought in by a paste or a drop.</summary>
public sealed record IncomingItems(IReadOnlyList<string> Paths, IReadOnlyList<string> Urls)
{
    public static IncomingItems None { get; } = new([], []);

    public bool IsEmpty => Paths.Count == 0 && Urls.Count == 0;
}

public interface IClipboardService
{
    IncomingItems Read();

    void SetText(string text);
}

/// <summary>What the running app does for Settings: re-skin now, or restart.</summary>
public interface IAppLifecycle
{
    void ApplyTheme(string mode);

    void ApplyAccent(string accent, string customAccent);

    void Restart();
}

/// <summary>Every window and picker a view model asks for.</summary>
public interface IDialogService
{
    string? PromptText(string title, string label, string initial, string okText);

    void ShowMessage(string title, string message);

    bool Confirm(string title, string message, string okText);

    /// <summary>Colour token and icon, or null when cancelled.</summary>
    (string?, string?)? PickMarker(string? color, string? icon);

    void ShowSettings(SettingsViewModel settings);

    IReadOnlyList<string> PickFiles(string title);

    string? PickFolder(string title);

    LinkDraft? PromptLink();

    Space? PickSpace(string title, IReadOnlyList<SpaceChoice> choices);

    FindFileChoice ShowFindFile(FindFileRequest request);

    SnippetDraft? EditSnippet(SnippetDraft draft, bool isNew);

    /// <summary>Null when cancelled; empty clears the context.</summary>
    string? EditContext(string itemName, string? existing);
}

/// <summary>Saves that wait for a quiet moment; FlushAll runs whatever is still waiting.</summary>
public sealed class DebouncedSaver(TimeSpan delay)
{
    private readonly Dictionary<string, (Action Save, CancellationTokenSource Timer)> _pending = new();
    private readonly object _gate = new();

    public void Schedule(string key, Action save)
    {
        var timer = new CancellationTokenSource();
        lock (_gate)
        {
            if (_pending.TryGetValue(key, out var old)) old.Timer.Cancel();
            _pending[key] = (save, timer);
        }
        _ = Task.Delay(delay, timer.Token).ContinueWith(_ => Run(key, timer), TaskContinuationOptions.OnlyOnRanToCompletion);
    }

    public void FlushAll()
    {
        List<(Action Save, CancellationTokenSource Timer)> all;
        lock (_gate)
        {
            all = _pending.Values.ToList();
            _pending.Clear();
        }
        foreach (var (save, timer) in all)
        {
            timer.Cancel();
            save();
        }
    }

    private void Run(string key, CancellationTokenSource timer)
    {
        Action? save = null;
        lock (_gate)
        {
            if (_pending.TryGetValue(key, out var entry) && entry.Timer == timer)
            {
                save = entry.Save;
                _pending.Remove(key);
            }
        }
        save?.Invoke();
    }
}

/// <summary>The icon Explorer shows for a file or folder; null for links or when Windows has none.</summary>
public static class ShellIcons
{
    private const uint SmallIcon = 0x1;
    private const uint Icon = 0x100;
    private static readonly Dictionary<string, ImageSource?> Cache = new(StringComparer.OrdinalIgnoreCase);

    public static ImageSource? For(Resource resource)
    {
        if (resource.Kind == ResourceKind.Url || resource.Path is null) return null;
        if (Cache.TryGetValue(resource.Path, out var cached)) return cached;
        ImageSource? image = null;
        try
        {
            var info = new FileInfoBlock();
            if (SHGetFileInfo(resource.Path, 0, ref info, (uint)Marshal.SizeOf<FileInfoBlock>(), Icon | SmallIcon) != nint.Zero
                && info.IconHandle != nint.Zero)
            {
                image = Imaging.CreateBitmapSourceFromHIcon(info.IconHandle, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
                image.Freeze();
                DestroyIcon(info.IconHandle);
            }
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException or COMException)
        {
            image = null;
        }
        return Cache[resource.Path] = image;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct FileInfoBlock
    {
        public nint IconHandle;
        public int IconIndex;
        public uint Attributes;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string DisplayName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)] public string TypeName;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern nint SHGetFileInfo(string path, uint attributes, ref FileInfoBlock info, uint size, uint flags);

    [DllImport("user32.dll")]
    private static extern bool DestroyIcon(nint icon);
}
