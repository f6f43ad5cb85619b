/*
 * Immutable record of a named, sortable space whose deletion is stored as a timestamp and read
 * through IsDeleted.
 */
namespace AlbeNor.Core.Domain;

public sealed record Space(
    Guid Id,
    string Name,
    string? Color,
    string? Icon,
    int SortOrder,
    DateTimeOffset CreatedUtc,
    DateTimeOffset UpdatedUtc,
    DateTimeOffset? DeletedUtc
)
{
    public bool IsDeleted => DeletedUtc.HasValue;
}
