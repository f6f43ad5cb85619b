using AlbeNor.Core.Domain;

namespace AlbeNor.Core.Identity;

/// <summary>Fields in a stored evidence/current snapshot.</summary>
public enum FileIdentityPolicyEvidenceField
{
    NormalizedPath,
    VolumeIdentity,
    NativeVolumeSerialNumber,
    NativeFileId,
    FileName,
    SizeBytes,
    LastWriteTimeUtc,
    Existence,
    PathCapability,
    NativeIdentityCapability,
    VolumeIdentityCapability,
    MetadataCapability,
    LocationReachability
}

/// <summary>Why a comparison was supporting, contradictory, or limited.</summary>
public enum FileIdentityPolicyEvidenceRole
{
    Supporting,
    Conflicting,
    RecognitionOnly,
    Availability
}

/// <summary>Single classification vocabulary from the requirements.</summary>
public enum FileIdentityPolicyClassification
{
    /// <summary>
    /// One classification per comparison; each one maps to a guidance value for what the system may
    /// do next.
    /// </summary>
    StrongContinuity,
    ConditionalAtomicSaveContinuity,
    UnresolvedPathReplacementConflict,
    NativeIdentityContinuityWithPathChange,
    PathOnlyContinuity,
    NativeIdentityOnlyContinuity,
    ConflictingStrongEvidence,
    InsufficientIdentityEvidence,
    EvidenceUnavailable,
    EvidenceUnsupported,
    EvidenceAcquisitionFailed,
    DifferentFile
}

public enum FileEvidenceComparisonState
{
    Match,
    Different,
    /// <summary>
    /// Unavailable means the field could not be compared at all; it is not evidence of a different
    /// file.
    /// </summary>
    Unavailable
}

public enum FileIdentityEvidenceStrength
{
    Conclusive,
    Strong,
    Conditional,
    Weak,
    Unavailable,
    Conflicting
}

/// <summary>System-operation guidance only. No UI, lifecycle, modification, or native state changes.</summary>
public enum FileIdentityPolicyGuidance
{
    /// <summary>
    /// Only this value lets a saved place be updated without asking the user.
    /// </summary>
    AutomaticActivationPermitted,
    UserConfirmationRequired,
    LocateOrRelinkRequired,
    CandidateSelectionRequired,
    RetryWhenLocationIsAvailable,
    RefuseAutomaticResolution
}

/// <summary>One compared or limited field behind a policy result.</summary>
public sealed record FileIdentityPolicyEvidenceFact(
    FileIdentityPolicyEvidenceField Field,
    FileIdentityPolicyEvidenceRole Role,
    FileEvidenceComparisonState? Comparison,
    FileEvidenceState? StoredState,
    FileEvidenceState? ObservedState,
    string Description);

/// <summary>What the policy decided about a stored snapshot against a current one, and why.</summary>
public sealed record FileIdentityPolicyResult(
    FileIdentityPolicyClassification Classification,
    FileIdentityEvidenceStrength EvidenceStrength,
    FileIdentityPolicyGuidance Guidance,
    FileIdentityEvidenceComparison Comparison,
    IReadOnlyList<FileIdentityPolicyEvidenceFact> SupportingEvidence,
    IReadOnlyList<FileIdentityPolicyEvidenceFact> ConflictingEvidence,
    IReadOnlyList<FileIdentityPolicyEvidenceFact> RecognitionEvidence,
    IReadOnlyList<FileIdentityPolicyEvidenceFact> AvailabilityEvidence);
