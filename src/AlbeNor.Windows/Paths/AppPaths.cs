using System.Runtime.InteropServices;
using System.Text;
using AlbeNor.Core.Abstractions;

namespace AlbeNor.Windows.Paths;

/// <summary>Physical paths and the release channel: data in %LocalAppData%\AlbeNor, backups in Documents by default; a packaged run is told by its package name.</summary>
public sealed class AppPaths : IAppPaths
{
    private const int AppModelErrorNoPackage = 15700;

    public AppPaths(string? dataRootOverride = null, string? backupRootOverride = null)
    {
        IsPackaged = DetectPackaged();
        // The ALBENOR_DATA_DIRECTORY variable moves the data area; an explicit argument overrides it. The default backup folder moves with the data area.
        var redirect = Environment.GetEnvironmentVariable("ALBENOR_DATA_DIRECTORY");
        // Precedence: explicit parameter, then the environment variable (made absolute), then
        // %LocalAppData%\AlbeNor.
        DataRoot = dataRootOverride
            ?? (string.IsNullOrWhiteSpace(redirect)
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AlbeNor")
                : Path.GetFullPath(redirect));
        // A data root passed in by parameter also counts as redirected, which keeps the license
        // out of the registry.
        IsRedirected = dataRootOverride is not null || !string.IsNullOrWhiteSpace(redirect);
        DefaultBackupDirectory = backupRootOverride
            ?? (!IsRedirected
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "AlbeNor Backups")
                : Path.Combine(DataRoot, "BackupsExternal"));
    }

    public AppChannel Channel => IsPackaged ? AppChannel.Store : AppChannel.Direct;

    public bool IsPackaged { get; }

    public string DataRoot { get; }

    public string DatabaseFile => Path.Combine(DataRoot, "albenor.db");

    public string LogsDirectory => Path.Combine(DataRoot, "Logs");

    /// <summary>The data area was moved by the argument or the ALBENOR_DATA_DIRECTORY variable.</summary>
    public bool IsRedirected { get; }

    public string LicenseDirectory => Path.Combine(DataRoot, "license");

    public string AnalyticsFile => Path.Combine(DataRoot, "analytics.json");

    /// <summary>The analytics mode from the ALBENOR_ANALYTICS_MODE environment variable.</summary>
    public string? AnalyticsModeSetting => Environment.GetEnvironmentVariable("ALBENOR_ANALYTICS_MODE");

    /// <summary>The analytics address from the ALBENOR_ANALYTICS_ENDPOINT environment variable.</summary>
    public string? AnalyticsEndpointOverride => Environment.GetEnvironmentVariable("ALBENOR_ANALYTICS_ENDPOINT");

    public string SettingsFile => Path.Combine(DataRoot, "settings.json");

    public string TempDirectory => Path.Combine(DataRoot, "Temp");

    /// <summary>The pending restore file <c>restore-pending.db</c>.</summary>
    public string PendingRestoreFile => Path.Combine(DataRoot, "restore-pending.db");

    /// <summary>The safety backup folder inside the data area.</summary>
    public string SafetyBackupDirectory => Path.Combine(DataRoot, "Backups");

    /// <summary>The default backup folder: Documents or, when the data area was moved, a folder inside it.</summary>
    public string DefaultBackupDirectory { get; }

    public string Describe() => $"channel={Channel}; packaged={IsPackaged}; data={DataRoot}; backups={DefaultBackupDirectory}";

    /// <summary>A packaged run is one whose process has a full package name (told without loading Windows.ApplicationModel).</summary>
    private static bool DetectPackaged()
    {
        try
        {
            uint length = 0;
            // With a zero length and null buffer the call only probes; any result other than "no
            // package" (for example buffer-too-small) means the process is packaged.
            return GetCurrentPackageFullName(ref length, null) != AppModelErrorNoPackage;
        }
        catch (Exception ex) when (ex is EntryPointNotFoundException or DllNotFoundException)
        {
            // Older Windows without this export, or no kernel32 at all, is treated as unpackaged.
            return false;
        }
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetCurrentPackageFullName(ref uint packageFullNameLength, StringBuilder? packageFullName);
}
