using System.Runtime.InteropServices;
using System.Text;
using AlbeNor.Core.Abstractions;

namespace AlbeNor.Windows.Volumes;

/// <summary>
/// Reads the state of Windows volumes: whether a volume is mounted and whether a path's root is reachable.
/// </summary>
public sealed class WindowsVolumeCatalog : IVolumeCatalog
{
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern nint FindFirstVolume(StringBuilder volumeName, int bufferLength);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool FindNextVolume(nint findHandle, StringBuilder volumeName, int bufferLength);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool FindVolumeClose(nint findHandle);

    /// <summary>Whether the volume with this device GUID is mounted, through the OS volume enumeration (no side effects).</summary>
    public bool IsMounted(string volumeId)
    {
        // Both sides are normalized so that "\\?\Volume{...}\" and the same id without the
        // trailing backslash compare equal.
        var want = Normalize(volumeId);
        foreach (var candidate in EnumerateVolumeGuidPaths())
        {
            if (string.Equals(Normalize(candidate), want, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>Whether the path's root is reachable.</summary>
    public bool IsRootReachable(string path)
    {
        try
        {
            // GetPathRoot can return null or empty for a relative path; that counts as
            // unreachable, as do malformed paths that throw ArgumentException.
            var root = Path.GetPathRoot(path);
            return !string.IsNullOrWhiteSpace(root) && Directory.Exists(root);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return false;
        }
    }

    /// <summary>Every volume GUID path on the system.</summary>
    public static IReadOnlyList<string> EnumerateVolumeGuidPaths()
    {
        var result = new List<string>();
        var buffer = new StringBuilder(1024);
        // Capacity 1024 is passed as the buffer length in characters; each volume GUID path is
        // written into the same builder, so every iteration reads it before the next call
        // overwrites it.
        nint handle = FindFirstVolume(buffer, buffer.Capacity);
        // The API signals failure with INVALID_HANDLE_VALUE (-1); zero is also treated as failure,
        // and either way an empty list is returned rather than throwing.
        if (handle == nint.Zero || handle == new nint(-1))
        {
            return result;
        }

        try
        {
            do
            {
                result.Add(buffer.ToString());
            }
            while (FindNextVolume(handle, buffer, buffer.Capacity));
        }
        finally
        {
            // The find handle must be closed even if adding to the list throws; the return value
            // is discarded because nothing can be done about a close failure.
            _ = FindVolumeClose(handle);
        }

        return result;
    }

    /// <summary>Volume identities are compared ignoring a trailing backslash.</summary>
    private static string Normalize(string volumeId) => volumeId.TrimEnd('\\');
}
