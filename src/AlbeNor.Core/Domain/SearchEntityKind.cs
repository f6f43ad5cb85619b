namespace AlbeNor.Core.Domain;

/// <summary>Which kind of thing a search result points at.</summary>
public enum SearchEntityKind
{
    /// <summary>
    /// Explicit values keep stored or compared numbers stable if members are reordered.
    /// </summary>
    Space = 0,
    Resource = 1,
    Snippet = 2
}
