/*
 * Groups the capability states of five kinds of file system evidence.
 */
namespace AlbeNor.Core.Identity;

public sealed record FileSystemCapabilities(
    FileCapabilityState PathEvidence,
    FileCapabilityState NativeFileIdentity,
    FileCapabilityState VolumeIdentity,
    FileCapabilityState Metadata,
    FileCapabilityState LocationReachability);
