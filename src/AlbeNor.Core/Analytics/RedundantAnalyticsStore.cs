namespace AlbeNor.Core.Analytics;

/// <summary>
/// Keeps the lightweight analytics identity and first-launch answer on two
/// independent local stores. This is standard local redundancy only: it gives
/// no confidence that the record identifies a real installation, and it
/// contains no checksum, authenticity, or integrity procedure.
/// </summary>
public sealed class RedundantAnalyticsStore : IAnalyticsStore
{
    private readonly IAnalyticsStore primary;
    private readonly IAnalyticsStore mirror;

    public RedundantAnalyticsStore(IAnalyticsStore primary, IAnalyticsStore mirror)
    {
        this.primary = primary;
        this.mirror = mirror;
    }

    public AnalyticsState? Load()
    {
        // Each copy is read on its own, so one unreadable location still leaves the other's state
        // usable.
        var primaryState = Safe(primary.Load);
        var mirrorState = Safe(mirror.Load);
        var merged = Merge(primaryState, mirrorState);
        if (merged is null)
        {
            return null;
        }

        // Opportunistic replacement only: a failed repair leaves the other valid
        // copy in use and keeps the read non-fatal.
        if (primaryState != merged)
        {
            TrySave(primary, merged);
        }

        if (mirrorState != merged)
        {
            TrySave(mirror, merged);
        }

        return merged;
    }

    public void Save(AnalyticsState state)
    {
        // A close/launch must not fail just because one redundant location is
        // temporarily unavailable. The next analytics attempt repairs whichever
        // copy came back.
        TrySave(primary, state);
        // Both copies are attempted even when the first fails; Save never throws for the listed
        // I/O exceptions.
        TrySave(mirror, state);
    }

    /// <summary>
    /// Conservative merge: the first copy's identity wins, and the first launch
    /// counts as acknowledged if either copy says so.
    /// </summary>
    public static AnalyticsState? Merge(AnalyticsState? a, AnalyticsState? b)
    {
        // With two differing IDs the primary's wins and the mirror's is overwritten on the next
        // load. Example: primary (A, false), mirror (B, true) merge to (A, true).
        return (a, b) switch
        {
            (null, null) => null,
            (null, var value) => value,
            (var value, null) => value,
            var (left, right) => new AnalyticsState(
                left.InstallId,
                left.FirstLaunchAcknowledged || right.FirstLaunchAcknowledged)
        };
    }

    /// <summary>
    /// Exceptions other than I/O, access or security ones still propagate out of Load.
    /// </summary>
    private static AnalyticsState? Safe(Func<AnalyticsState?> load)
    {
        try
        {
            return load();
        }
        catch (Exception ex) when (
            ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            return null;
        }
    }

    private static void TrySave(IAnalyticsStore store, AnalyticsState state)
    {
        try
        {
            store.Save(state);
        }
        catch (Exception ex) when (
            ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            // A redundancy miss never interrupts analytics: the surviving copy
            // remains usable and the next attempt repairs both.
        }
    }
}
