namespace AlbeNor.Core.Recovery;

/// <summary>
/// Defaults for the recovery checks: a 3-second timeout per call and at least 2 minutes between
/// rechecks of the same resource.
/// </summary>
public sealed record RecoveryOptions
{
    /// <summary>Bounded worker count.</summary>
    public int Workers { get; init; } = 2;

    public TimeSpan CallTimeout { get; init; } = TimeSpan.FromSeconds(3);
    public TimeSpan MinRecheck { get; init; } = TimeSpan.FromMinutes(2);

    /// <summary>Low-priority pause between resources.</summary>
    public TimeSpan LowPriorityPause { get; init; } = TimeSpan.FromMilliseconds(10);

    /// <summary>Bound on abandoned hung calls.</summary>
    public int MaxAbandoned { get; init; } = 4;
}
