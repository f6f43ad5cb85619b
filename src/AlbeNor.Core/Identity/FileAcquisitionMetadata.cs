/*
 * Groups evidence gathered while acquiring a file (its input path, existence, file-system name and
 * location kind) with the file system's capabilities and the acquisition time.
 */
namespace AlbeNor.Core.Identity;

public sealed record FileAcquisitionMetadata(
    FileEvidence<string> OriginalInputPath,
    FileEvidence<FileExistenceState> Existence,
    FileEvidence<string> FileSystemName,
    FileEvidence<FileLocationKind> LocationKind,
    FileSystemCapabilities Capabilities,
    DateTimeOffset AcquiredUtc);
