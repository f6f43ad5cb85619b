namespace AlbeNor.Core.Domain;

/// <summary>
/// The visible states of a saved place.
/// </summary>
public enum ResourceState
{
    /// <summary>
    /// Stored states may be persisted by name or number, so reordering or renaming values can
    /// change their meaning.
    /// </summary>
    Available,
    Unavailable,
    NeedsFind,
    Changed
}
