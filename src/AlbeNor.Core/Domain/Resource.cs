/*
 * Immutable records with value equality: a resource with optional path, URL and identity fields
 * and a tracked state, its placement in a space, a space paired with its item count, and a
 * resource's old and new paths.
 */
namespace AlbeNor.Core.Domain;

public sealed record Resource(
    Guid Id,
    ResourceKind Kind,
    string Name,
    string? Path,
    string? PathKey,
    string? VolumeId,
    string? NativeId,
    int? IdentityVersion,
    string? IdentityJson,
    string? Url,
    string? UrlKey,
    ResourceState State,
    string? StateReason,
    bool TrustPath,
    DateTimeOffset? StateChangedUtc,
    DateTimeOffset? LastVerifiedUtc,
    DateTimeOffset CreatedUtc,
    string? Context = null);

/// <summary>
/// Holds the whole Resource, so equality between two items also compares every Resource field.
/// </summary>
public sealed record SpaceItem(
    Guid SpaceId,
    Resource Resource,
    string? Label,
    int SortOrder,
    DateTimeOffset AddedUtc,
    int SpaceCount);

public sealed record SpaceSummary(
    Space Space,
    int ItemCount);

public sealed record ResourceHistoryEntry(
    long Id,
    Guid ResourceId,
    DateTimeOffset AtUtc,
    ResourceHistoryKind Kind,
    string? OldPath,
    string? NewPath);
