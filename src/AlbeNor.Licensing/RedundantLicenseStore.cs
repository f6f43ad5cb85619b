namespace AlbeNor.Licensing;

/// <summary>
/// Composite store that reads and writes a primary store and a mirror store.
/// Reads merge both stores by choosing the more advanced value
/// per monotonic field, so an attacker who tampers one platform primitive cannot extend the
/// trial or reset it. Writes are best-effort: failure on one store does not fail the save.
/// </summary>
public sealed class RedundantLicenseStore : ILicenseStore
{
    private readonly ILicenseStore _primary;
    private readonly ILicenseStore _mirror;

    public RedundantLicenseStore(ILicenseStore primary, ILicenseStore mirror)
    {
        _primary = primary;
        _mirror = mirror;
    }

    public LicenseRecord? Load()
    {
        var fromPrimary = Safe(() => _primary.Load());
        var fromMirror = Safe(() => _mirror.Load());

        var merged = Merge(fromPrimary, fromMirror);
        if (merged is null)
        {
            return null;
        }

        // Heal either side that was missing.
        if (fromPrimary is null)
        {
            // Only a store that returned nothing, or failed to read, is rewritten; a store that
            // read fine is left as it was even when the merge changed its values.
            TrySave(_primary, merged);
        }

        if (fromMirror is null)
        {
            TrySave(_mirror, merged);
        }

        return merged;
    }

    public void Save(LicenseRecord record)
    {
        TrySave(_primary, record);
        TrySave(_mirror, record);
    }

    /// <summary>
    /// Picks the more advanced fields from each side so a stale or tampered-back record
    /// cannot dominate. <c>TrialStartedUtc</c> = minimum (earliest known start locks the
    /// trial clock); <c>LastObservedUtc</c> = maximum; <c>License</c> = first one present.
    /// </summary>
    public static LicenseRecord? Merge(LicenseRecord? a, LicenseRecord? b)
    {
        if (a is null)
        {
            return b;
        }

        if (b is null)
        {
            return a;
        }

        // Earliest start wins, so rewinding one store's start date cannot lengthen the trial; a
        // null on one side defers to the other.
        var earliestStart = a.TrialStartedUtc is { } sa && b.TrialStartedUtc is { } sb
            ? (DateTimeOffset?)(sa < sb ? sa : sb)
            : (a.TrialStartedUtc ?? b.TrialStartedUtc);

        // Latest observation wins, so a store rolled back to an older time cannot hide a backward
        // clock jump.
        var latestObserved = a.LastObservedUtc is { } oa && b.LastObservedUtc is { } ob
            ? (DateTimeOffset?)(oa > ob ? oa : ob)
            : (a.LastObservedUtc ?? b.LastObservedUtc);

        // Built from a, so DeviceId and SchemaVersion come from the primary when both stores hold
        // a record.
        return a with
        {
            TrialStartedUtc = earliestStart,
            LastObservedUtc = latestObserved,
            License = a.License ?? b.License,
        };
    }

    private static LicenseRecord? Safe(Func<LicenseRecord?> load)
    {
        try
        {
            return load();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            return null;
        }
    }

    private static void TrySave(ILicenseStore store, LicenseRecord record)
    {
        try
        {
            store.Save(record);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            // Best-effort persistence; the other side may still hold the value.
        }
    }
}
