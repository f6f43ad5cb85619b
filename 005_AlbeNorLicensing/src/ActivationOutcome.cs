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
