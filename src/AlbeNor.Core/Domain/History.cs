namespace AlbeNor.Core.Domain;

/// <summary>What happened to a location.</summary>
public enum ResourceHistoryKind
{
    /// <summary>The item was found at a different place and the saved place followed it.</summary>
    Followed,

    /// <summary>A same-kind item was found at the same place.</summary>
    Confirmed,

    /// <summary>The user chose the replacement and the saved place followed it.</summary>
    FoundByUser,

    /// <summary>The recorded status changed without an item moving.</summary>
    State
}
