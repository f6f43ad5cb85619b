namespace AlbeNor.Licensing;

public enum ActivationOutcome
{
    /// <summary>
    /// Only this outcome reports a successful activation; every other member reports a reason it
    /// failed.
    /// </summary>
    Activated,
    InvalidLicense,
    WrongProduct,
    DeviceLimitReached,
    ServiceUnavailable,
    ServiceNotConfigured,
}

/// <summary>What the licence service answered; License is the licence text to keep, set only when Activated.</summary>
public sealed record ActivationResult(ActivationOutcome Outcome, string? License = null);
