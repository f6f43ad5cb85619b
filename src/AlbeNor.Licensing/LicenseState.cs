namespace AlbeNor.Licensing;

/// <summary>
/// Public, read-only representation of the current licensing state for UI consumption.
/// Pure data, no I/O. Constructed by the host from a <see cref="LicenseRecord"/> plus
/// the current UTC time.
/// </summary>
public sealed record LicenseState(
    LicenseMode Mode,
    DateTimeOffset? TrialStartedUtc = null,
    DateTimeOffset? EvaluatedAtUtc = null,
    TimeSpan? TrialDuration = null)
{
    /// <summary>
    /// Expired, and any other mode, counts as locked.
    /// </summary>
    public bool IsUnlocked => Mode is LicenseMode.Trial or LicenseMode.Licensed;

    public string DisplayName => Mode switch
    {
        LicenseMode.Trial => "Trial",
        LicenseMode.Licensed => "Licensed",
        _ => "Trial ended",
    };

    public int? TrialDaysRemaining
    {
        get
        {
            if (Mode == LicenseMode.Trial
                && TrialStartedUtc is { } started
                && EvaluatedAtUtc is { } evaluated
                && TrialDuration is { } duration)
            {
                // Ceiling counts a partial day as a whole day, e.g. 2.1 days left shows 3; Max
                // clamps a passed deadline to 0 instead of going negative.
                return Math.Max(0, (int)Math.Ceiling((started + duration - evaluated).TotalDays));
            }

            return null;
        }
    }
}
