/*
 * Bundles a file's locator evidence with its recognition and acquisition metadata in one immutable
 * value.
 */
namespace AlbeNor.Core.Identity;

public sealed record FileIdentitySnapshot(
    FileLocatorEvidence Identity,
    FileRecognitionMetadata Recognition,
    FileAcquisitionMetadata Acquisition
);
