namespace AlbeNor.Core.Recovery;

/// <summary>How resolving a saved place turned out.</summary>
public enum ResolutionKind
{
    Verified,
    Followed,
    /// <summary>
    /// Adopted differs from Followed: a replacement was taken, not the same item found elsewhere.
    /// </summary>
    Adopted,
    Unavailable,
    NeedsFind,
    Changed
}
