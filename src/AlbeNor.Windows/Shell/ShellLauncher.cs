using System.Diagnostics;
using AlbeNor.Core.Abstractions;

namespace AlbeNor.Windows.Shell;

/// <summary>Shell operations: open a path, show it in Explorer, open an http(s) or mailto link.</summary>
public sealed class ShellLauncher : IShellLauncher
{
    /// <summary>
    /// Only these schemes may be handed to the shell, so text like "file:" or custom protocol links
    /// cannot launch arbitrary handlers.
    /// </summary>
    private static readonly HashSet<string> AllowedSchemes = new(StringComparer.OrdinalIgnoreCase) { "http", "https", "mailto" };

    /// <summary>An absolute URL whose scheme is in the allowed set.</summary>
    public static bool IsAllowedUrl(string url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var uri) && AllowedSchemes.Contains(uri.Scheme);

    public void OpenPath(string path) => Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });

    public void RevealInExplorer(string path)
    {
        if (Directory.Exists(path))
        {
            // A folder is opened directly; a file is shown selected in its parent with "/select,".
            Process.Start(new ProcessStartInfo("explorer.exe", $"\"{path}\"") { UseShellExecute = true });
            return;
        }

        Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{path}\"") { UseShellExecute = true });
    }

    public bool OpenUrl(string url)
    {
        if (!IsAllowedUrl(url))
        {
            return false;
        }

        // OpenUrl returns false without starting anything when the scheme is not allowed.
        Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        return true;
    }
}
