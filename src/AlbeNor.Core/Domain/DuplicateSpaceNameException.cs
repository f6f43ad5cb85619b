namespace AlbeNor.Core.Domain;

/// <summary>Thrown when a rename or similar operation would produce a Space the UI can't tell apart.</summary>
public sealed class DuplicateSpaceNameException : InvalidOperationException
{
    /// <summary>
    /// The message quotes the name exactly as passed, with no trimming or normalization.
    /// </summary>
    public DuplicateSpaceNameException(string name)
        : base($"A Space named '{name}' already exists.") { }
}
