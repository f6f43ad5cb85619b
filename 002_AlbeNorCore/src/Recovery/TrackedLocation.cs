using AlbeNor.Core.Identity;

namespace AlbeNor.Core.Recovery;

/// <summary>
/// Platform-neutral plan inputs for the existing saved place as the resource's first source.
/// The platform supplies the raw address and fresh current evidence; this type has no
/// Windows, AppKit, filesystem, or native-handle reference.
/// </summary>
public readonly record struct TrackedLocation(
    string LastKnownAddress,
    FileIdentitySnapshot LastKnownEvidence);
