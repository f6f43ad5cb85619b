namespace AlbeNor.Core.Domain;

/// <summary>The resource a Space now holds; Created when the row is new, AlreadyInSpace when the link was there.</summary>
public sealed record AddOutcome(Resource Resource, bool Created, bool AlreadyInSpace);

/// <summary>
/// One change to a resource after resolution. The identity columns are replaced together when
/// NewIdentityJson is set; History, when set, is written instead of a plain state entry.
/// </summary>
public sealed record ResolutionApplication(
    ResourceState State,
    string? Reason = null,
    bool MarkVerified = false,
    string? NewPath = null,
    string? NewName = null,
    string? NewVolumeId = null,
    string? NewNativeId = null,
    int? NewIdentityVersion = null,
    string? NewIdentityJson = null,
    ResourceHistoryKind? History = null);

/// <summary>Counts for the diagnostics text.</summary>
public sealed record StoreDiagnostics(
    int ActiveSpaces,
    int DeletedSpaces,
    int Resources,
    int Available,
    int Offline,
    int NeedsFind,
    int Changed,
    int SchemaVersion);
