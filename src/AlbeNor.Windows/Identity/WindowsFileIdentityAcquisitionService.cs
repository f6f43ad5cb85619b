/*
 * Acquire turns one path into a snapshot in a fixed order. It normalizes the path, and returns the
 * Unreadable snapshot if that throws. It then tests whether the root and the target exist, and
 * those two answers decide which native lookups run: VolumeGuidPath needs only a reachable root,
 * NativeIds needs something at the path, and DriveFacts sorts out UNC and rootless paths before
 * asking DriveInfo. Each helper returns evidence rather than throwing, and Capability maps that
 * evidence back to capability states. WindowsHandles is shared with the path resolver, which
 * reopens files by the id read here.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;
using AlbeNor.Core.Identity;

namespace AlbeNor.Windows.Identity;

/// <summary>
/// Acquires the identity evidence of a file or folder: normalized path, existence, name, size,
/// write time, file system and location kind through .NET, and on Windows the volume GUID path,
/// volume serial number and 128-bit file id. A Windows call that is not there is recorded
/// as Unsupported, and the rest is acquired as usual.
/// </summary>
public sealed class WindowsFileIdentityAcquisitionService : IFileIdentityAcquisitionService
{
    /// <summary>
    /// The information class number passed to GetFileInformationByHandleEx so that it fills
    /// FileIdInformation with the volume serial number and the 128-bit id.
    /// </summary>
    private const int FileIdInfo = 0x12;

    public FileIdentitySnapshot Acquire(string path)
    {
        // Null, empty or whitespace paths throw here instead of becoming an Unreadable snapshot.
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        string full;
        try
        {
            full = Path.GetFullPath(path);
            // Trailing separators are cut from anything longer than a bare drive root, so C:\Data\
            // becomes C:\Data, while C:\ (three characters) keeps its backslash and stays a valid
            // root.
            if (full.Length > 3) full = full.TrimEnd('\\', '/');
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            // Only path-format errors land here; the snapshot keeps the caller's original text and
            // marks existence as Failed with the message.
            return Unreadable(path, ex.Message);
        }

        var root = Path.GetPathRoot(full);
        // A drive that is missing or not ready makes this false, which skips the volume lookup and
        // the drive facts below.
        var reachable = !string.IsNullOrEmpty(root) && Directory.Exists(root);
        // A path that is not an existing folder is treated as a file, so a missing path still
        // yields a name from FileInfo while Exists stays false.
        FileSystemInfo info = Directory.Exists(full) ? new DirectoryInfo(full) : new FileInfo(full);
        var exists = info.Exists;

        var volume = reachable ? VolumeGuidPath(root!) : FileEvidence<string>.Unavailable("The volume is not reachable.");
        // When nothing is at the path, no native handle is opened and both the serial number and
        // the file id are marked Unavailable.
        var (serial, fileId) = exists ? NativeIds(full) : (FileEvidence<ulong>.Unavailable(), FileEvidence<NativeFileId>.Unavailable("Nothing exists at the path."));
        // DriveFacts gets the root even when it is unreachable, so a UNC share still reports a
        // Network location.
        var (fileSystem, location) = DriveFacts(root, reachable);

        // Size is present only for existing files, never for folders; the second and third
        // capability entries come from the file id and volume evidence through Capability, and the
        // last follows root reachability.
        return new FileIdentitySnapshot(
            new FileLocatorEvidence(FileEvidence<string>.Present(full), volume, serial, fileId),
            new FileRecognitionMetadata(
                string.IsNullOrEmpty(info.Name) ? FileEvidence<string>.Unavailable() : FileEvidence<string>.Present(info.Name),
                exists && info is FileInfo file ? FileEvidence<long>.Present(file.Length) : FileEvidence<long>.Unavailable(),
                exists ? FileEvidence<DateTimeOffset>.Present(new DateTimeOffset(info.LastWriteTimeUtc, TimeSpan.Zero)) : FileEvidence<DateTimeOffset>.Unavailable()),
            new FileAcquisitionMetadata(
                FileEvidence<string>.Present(path),
                FileEvidence<FileExistenceState>.Present(exists ? FileExistenceState.Exists : FileExistenceState.Missing),
                fileSystem,
                location,
                new FileSystemCapabilities(
                    FileCapabilityState.Available,
                    Capability(fileId, exists),
                    Capability(volume, reachable),
                    FileCapabilityState.Available,
                    reachable ? FileCapabilityState.Available : FileCapabilityState.Unavailable),
                DateTimeOffset.UtcNow));
    }

    /// <summary>Evidence that was not taken because nothing exists still says the file system can give it.</summary>
    private static FileCapabilityState Capability<T>(FileEvidence<T> evidence, bool attempted) => evidence.State switch
    {
        FileEvidenceState.Present => FileCapabilityState.Available,
        FileEvidenceState.Unsupported => FileCapabilityState.Unsupported,
        FileEvidenceState.Failed => FileCapabilityState.Failed,
        _ => attempted ? FileCapabilityState.Unavailable : FileCapabilityState.Available,
    };

    /// <summary>
    /// Used only when Path.GetFullPath throws: every item is Unavailable except the original path,
    /// and the first capability is Failed while the others are Unknown because nothing was tried.
    /// </summary>
    private static FileIdentitySnapshot Unreadable(string path, string detail) => new(
        new FileLocatorEvidence(FileEvidence<string>.Failed(detail), FileEvidence<string>.Unavailable(),
            FileEvidence<ulong>.Unavailable(), FileEvidence<NativeFileId>.Unavailable()),
        new FileRecognitionMetadata(FileEvidence<string>.Unavailable(), FileEvidence<long>.Unavailable(), FileEvidence<DateTimeOffset>.Unavailable()),
        new FileAcquisitionMetadata(FileEvidence<string>.Present(path), FileEvidence<FileExistenceState>.Failed(detail),
            FileEvidence<string>.Unavailable(), FileEvidence<FileLocationKind>.Unavailable(),
            new FileSystemCapabilities(FileCapabilityState.Failed, FileCapabilityState.Unknown, FileCapabilityState.Unknown,
                FileCapabilityState.Unknown, FileCapabilityState.Unknown),
            DateTimeOffset.UtcNow));

    /// <summary>
    /// Checks run in order: no root gives NoRootDirectory, a root starting with two backslashes
    /// gives Network without contacting it, an unreachable root gives nothing, and only then is
    /// DriveInfo asked.
    /// </summary>
    private static (FileEvidence<string>, FileEvidence<FileLocationKind>) DriveFacts(string? root, bool reachable)
    {
        if (string.IsNullOrEmpty(root)) return (FileEvidence<string>.Unavailable(), FileEvidence<FileLocationKind>.Present(FileLocationKind.NoRootDirectory));
        if (root.StartsWith(@"\\", StringComparison.Ordinal)) return (FileEvidence<string>.Unavailable(), FileEvidence<FileLocationKind>.Present(FileLocationKind.Network));
        if (!reachable) return (FileEvidence<string>.Unavailable(), FileEvidence<FileLocationKind>.Unavailable());
        try
        {
            var drive = new DriveInfo(root);
            var kind = drive.DriveType switch
            {
                DriveType.Removable => FileLocationKind.Removable,
                DriveType.Fixed => FileLocationKind.Fixed,
                DriveType.Network => FileLocationKind.Network,
                DriveType.CDRom => FileLocationKind.Optical,
                DriveType.Ram => FileLocationKind.RamDisk,
                DriveType.NoRootDirectory => FileLocationKind.NoRootDirectory,
                _ => FileLocationKind.Unknown,
            };
            // DriveFormat is the file system name, for example NTFS.
            return (FileEvidence<string>.Present(drive.DriveFormat), FileEvidence<FileLocationKind>.Present(kind));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            // Errors from DriveInfo, such as a drive that stops being ready between the check and
            // the call, become Unavailable with the exception text rather than failing the whole
            // snapshot.
            return (FileEvidence<string>.Unavailable(ex.Message), FileEvidence<FileLocationKind>.Unavailable(ex.Message));
        }
    }

    /// <summary>The volume GUID path, for example <c>\\?\Volume{…}\</c>.</summary>
    private static FileEvidence<string> VolumeGuidPath(string root)
    {
        try
        {
            var buffer = new StringBuilder(64);
            // The API wants the mount point with a trailing backslash, so a root without one, such
            // as \\server\share, gets one appended.
            var mountPoint = root.EndsWith('\\') ? root : root + "\\";
            return GetVolumeNameForVolumeMountPoint(mountPoint, buffer, buffer.Capacity)
                ? FileEvidence<string>.Present(buffer.ToString())
                : FileEvidence<string>.Unavailable(new Win32Exception(Marshal.GetLastWin32Error()).Message, Marshal.GetLastWin32Error());
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            // Missing kernel32 or a missing export, as off Windows, is reported as Unsupported; a
            // call that fails is instead Unavailable with its Win32 message and code.
            return FileEvidence<string>.Unsupported("Volume GUID paths are not available on this system.");
        }
    }

    /// <summary>The volume serial number and the 128-bit id of the file or folder.</summary>
    private static (FileEvidence<ulong>, FileEvidence<NativeFileId>) NativeIds(string path)
    {
        try
        {
            // The handle asks only for attribute access and shares with others, so reading the ids
            // needs no content rights and does not block other programs; using disposes it on
            // every return.
            using var handle = WindowsHandles.Open(path);
            if (handle.IsInvalid)
            {
                // The error code is read straight after the failed call, before another call can
                // overwrite it.
                var error = Marshal.GetLastWin32Error();
                return (FileEvidence<ulong>.Unavailable(null, error), Unavailable(error));
            }

            // The size argument is the marshalled struct size, 24 bytes for three ulongs, which
            // tells the API how much it may write.
            if (!GetFileInformationByHandleEx(handle, FileIdInfo, out var info, (uint)Marshal.SizeOf<FileIdInformation>()))
            {
                var error = Marshal.GetLastWin32Error();
                return (FileEvidence<ulong>.Unavailable(null, error), Unavailable(error));
            }

            var bytes = new byte[NativeFileId.ByteLength];
            // The low half goes into bytes 0–7 and the high half into bytes 8–15, each in the byte
            // order BitConverter uses on this machine; the path resolver reads the halves back
            // from the same positions.
            BitConverter.TryWriteBytes(bytes.AsSpan(0, 8), info.FileIdLow);
            BitConverter.TryWriteBytes(bytes.AsSpan(8, 8), info.FileIdHigh);
            return (FileEvidence<ulong>.Present(info.VolumeSerialNumber), FileEvidence<NativeFileId>.Present(NativeFileId.FromBytes(bytes)));
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            return (FileEvidence<ulong>.Unsupported(), FileEvidence<NativeFileId>.Unsupported("Native file ids are not available on this system."));
        }
    }

    /// <summary>
    /// Turns a Win32 error code into its system message and keeps the code beside it.
    /// </summary>
    private static FileEvidence<NativeFileId> Unavailable(int error) =>
        FileEvidence<NativeFileId>.Unavailable(new Win32Exception(error).Message, error);

    /// <summary>
    /// Sequential layout matches what the FileIdInfo class returns: the serial number, then the
    /// 128-bit id split into low and high 64-bit halves.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct FileIdInformation
    {
        public ulong VolumeSerialNumber;
        public ulong FileIdLow;
        public ulong FileIdHigh;
    }

    /// <summary>
    /// SetLastError keeps the call's error code for Marshal.GetLastWin32Error, and Unicode selects
    /// the wide-character form.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool GetVolumeNameForVolumeMountPoint(string mountPoint, StringBuilder volumeName, int bufferLength);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetFileInformationByHandleEx(SafeFileHandle handle, int informationClass, out FileIdInformation info, uint size);
}

/// <summary>Opens a file or folder for reading its attributes only.</summary>
internal static class WindowsHandles
{
    /// <summary>
    /// Attribute-read access only, sharing with all others, and open-existing, so a missing path
    /// fails instead of creating a file.
    /// </summary>
    private const uint ReadAttributes = 0x80;
    private const uint ShareAll = 0x7;
    private const uint OpenExisting = 3;
    /// <summary>
    /// Backup semantics lets CreateFile open folders and volume roots as well as files; it is
    /// internal because the path resolver also passes it to OpenFileById.
    /// </summary>
    internal const uint BackupSemantics = 0x02000000;

    /// <summary>
    /// Failure comes back as an invalid handle rather than an exception, so callers check
    /// IsInvalid.
    /// </summary>
    public static SafeFileHandle Open(string path) =>
        CreateFile(path, ReadAttributes, ShareAll, nint.Zero, OpenExisting, BackupSemantics, nint.Zero);

    [DllImport("kernel32.dll", EntryPoint = "CreateFileW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern SafeFileHandle CreateFile(string path, uint access, uint share, nint security, uint disposition, uint flags, nint template);
}
