namespace AlbeNor.Core.Domain;

/// <summary>
/// Captures enough state to undo a Remove: the row we deleted plus whether its Resource went with it.
/// </summary>
public sealed record RemovedItemSnapshot(
    Guid SpaceId,
    Resource Resource,
    string? Label,
    int SortOrder,
    DateTimeOffset AddedUtc,
    bool ResourceWasDeleted);
