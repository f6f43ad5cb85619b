namespace AlbeNor.Core.Domain;

/// <summary>
/// What we hand the store when ingesting something into a Space: enough to dedup
/// (path / url) and to upsert a record on first sight.
/// </summary>
public sealed record NewResource(
    ResourceKind Kind,
    string Name,
    string? Path = null,
    string? VolumeId = null,
    string? NativeId = null,
    int? IdentityVersion = null,
    string? IdentityJson = null,
    string? Url = null,
    string? UrlKey = null,
    ResourceState InitialState = ResourceState.Available,
    string? InitialStateReason = null);
