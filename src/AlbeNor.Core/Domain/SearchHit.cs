namespace AlbeNor.Core.Domain;

/// <summary>
/// Snippet holds preview text; ResourceId and SnippetId identify the clicked item depending on
/// Kind.
/// </summary>
public sealed record SearchHit(
    SearchEntityKind Kind,
    Guid SpaceId,
    Guid? ResourceId,
    string Title,
    string? Snippet,
    /// <summary>Set when the hit is a Snippet, so the UI can open/edit it after clicking a hit.</summary>
    Guid? SnippetId = null);
