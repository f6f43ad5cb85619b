namespace AlbeNor.Core.Identity;

/// <summary>
/// The locator facts of one file: its normalized path, the volume it lives on and its native id.
/// </summary>
public sealed record FileLocatorEvidence(
    FileEvidence<string> NormalizedPath,
    FileEvidence<string> VolumeIdentity,
    FileEvidence<ulong> NativeVolumeSerialNumber,
    FileEvidence<NativeFileId> NativeFileId);
