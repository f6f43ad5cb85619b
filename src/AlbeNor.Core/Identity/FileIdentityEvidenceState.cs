namespace AlbeNor.Core.Identity;

/// <summary>Availability of native identity evidence in a snapshot.</summary>
public enum FileEvidenceState
{
    /// <summary>
    /// Only Present means native identity evidence can be compared; the rest say why it cannot.
    /// </summary>
    Present,
    Unavailable,
    Unsupported,
    Failed
}

/// <summary>Independent capability axes retained by a snapshot.</summary>
public enum FileCapabilityState
{
    Available,
    Unavailable,
    Unsupported,
    /// <summary>
    /// Unknown means the capability was not determined, as distinct from Failed, where determining
    /// it went wrong.
    /// </summary>
    Unknown,
    Failed
}
