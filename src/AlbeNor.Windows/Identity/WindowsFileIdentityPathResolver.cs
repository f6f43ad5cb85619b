/*
 * ResolveCurrentPath reverses the acquisition service's native lookup. It opens the stored volume
 * as a hint handle, rebuilds the id descriptor from the stored hex, opens the file by that id, and
 * asks the system for the path that handle now has. Missing evidence, an invalid handle, a failed
 * name lookup or a path too long for the buffer each return null.
 */
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;
using AlbeNor.Core.Identity;

namespace AlbeNor.Windows.Identity;

/// <summary>
/// Finds a file's current path from its stored volume and 128-bit id: the file is opened
/// by id on its volume, and the system names its present path. Null when that is not possible.
/// </summary>
public sealed class WindowsFileIdentityPathResolver : IFileIdentityPathResolver
{
    /// <summary>
    /// Tells OpenFileById to read the 128-bit id from Low and High rather than a 64-bit id.
    /// </summary>
    private const int ExtendedFileIdType = 2;
    private const uint ReadAttributes = 0x80;
    private const uint ShareAll = 0x7;

    public string? ResolveCurrentPath(FileIdentitySnapshot storedIdentity)
    {
        ArgumentNullException.ThrowIfNull(storedIdentity);
        if (!storedIdentity.Identity.VolumeIdentity.TryGetValue(out var volume)
            || !storedIdentity.Identity.NativeFileId.TryGetValue(out var fileId))
        {
            return null;
        }

        try
        {
            // The volume handle only tells OpenFileById which volume to search; with the trailing
            // backslash, the call opens the volume's root folder.
            using var volumeHandle = WindowsHandles.Open(volume.EndsWith('\\') ? volume : volume + "\\");
            if (volumeHandle.IsInvalid) return null;

            // The 16 decoded bytes are split at the same positions the acquisition service wrote
            // them: Low from bytes 0–7 and High from bytes 8–15.
            var bytes = Convert.FromHexString(fileId.HexValue);
            var descriptor = new FileIdDescriptor
            {
                Size = (uint)Marshal.SizeOf<FileIdDescriptor>(),
                Type = ExtendedFileIdType,
                Low = BitConverter.ToUInt64(bytes, 0),
                High = BitConverter.ToUInt64(bytes, 8),
            };
            // Backup semantics lets folder ids open as well as file ids.
            using var file = OpenFileById(volumeHandle, ref descriptor, ReadAttributes, ShareAll, nint.Zero, WindowsHandles.BackupSemantics);
            if (file.IsInvalid) return null;

            var buffer = new StringBuilder(1024);
            var length = GetFinalPathNameByHandle(file, buffer, buffer.Capacity, 0);
            // Zero means the call failed; a length at or above the capacity is the size the path
            // would need, so a path that did not fit yields null rather than a cut-off string.
            if (length == 0 || length >= buffer.Capacity) return null;
            var path = buffer.ToString();
            // \\?\UNC\server\share → \\server\share; \\?\C:\… → C:\…
            return path.StartsWith(@"\\?\UNC\", StringComparison.OrdinalIgnoreCase) ? @"\\" + path[8..]
                : path.StartsWith(@"\\?\", StringComparison.Ordinal) ? path[4..] : path;
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            return null;
        }
    }

    /// <summary>
    /// Explicit offsets put Size at 0, Type at 4 and the two id halves at 8 and 16, 24 bytes in
    /// all, which is the size Size reports to the API.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    private struct FileIdDescriptor
    {
        [FieldOffset(0)] public uint Size;
        [FieldOffset(4)] public int Type;
        [FieldOffset(8)] public ulong Low;
        [FieldOffset(16)] public ulong High;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern SafeFileHandle OpenFileById(SafeFileHandle volumeHint, ref FileIdDescriptor id, uint access, uint share, nint security, uint flags);

    [DllImport("kernel32.dll", EntryPoint = "GetFinalPathNameByHandleW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern int GetFinalPathNameByHandle(SafeFileHandle file, StringBuilder path, int length, int flags);
}
