namespace AlbeNor.Licensing;

/// <summary>
/// Pure trial-state computation. Stateless and side-effect-free so the policy can be
/// exercised by unit tests without touching the filesystem or clock.
/// </summary>
public static class TrialPolicy
{
    /// <summary>
    /// Returns the trial mode given the moment the trial started, the current time, and
    /// the configured trial duration. A backward clock jump must be detected by the caller
    /// (using <see cref="LicenseRecord.LastObservedUtc"/>) before calling this method —
    /// this method assumes <paramref name="now"/> is wall-clock truth.
    /// </summary>
    public static LicenseMode ComputeMode(DateTimeOffset trialStartedUtc, DateTimeOffset now, TimeSpan duration)
    {
        // The deadline itself counts as expired: with a 14-day duration, a trial started at noon
        // on day 0 expires at exactly noon on day 14.
        return now >= (trialStartedUtc + duration)
            ? LicenseMode.Expired
            : LicenseMode.Trial;
    }
}
