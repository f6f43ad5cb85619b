namespace AlbeNor.Core.Recovery;

/// <summary>
/// The shared validation ordering for location- and evidence-relationship decisions.
/// </summary>
public enum ValidationPriority
{
    /// <summary>Nonexistent or item-kind-changed.</summary>
    Immediate,

    /// <summary>
    /// Current/last-known identity same-path change, like an ordinary atomic save
    /// over the saved path, or no usable identity.
    /// </summary>
    High,

    /// <summary>Volume conflict or a likely saved-place move.</summary>
    Medium,

    /// <summary>Unknown, acquisition failures, inconclusive evidence, unavailable roots, or network.</summary>
    Low
}
