namespace AlbeNor.Core.Domain;

/// <summary>Text-based item: title, label and text body; IsCode marks a code snippet.</summary>
public sealed record Snippet(
    Guid Id,
    Guid SpaceId,
    string? Title,
    string? Label,
    string Body,
    int SortOrder,
    DateTimeOffset CreatedUtc,
    DateTimeOffset UpdatedUtc,
    bool IsCode = false);
