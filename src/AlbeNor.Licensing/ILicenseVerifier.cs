namespace AlbeNor.Licensing;

/// <summary>
/// Offline check of an untrusted compact license against the expected device
/// and the given time, reported as a <see cref="LicenseValidation"/>.
/// </summary>
public interface ILicenseVerifier
{
    /// <summary>
    /// The time is passed in, so callers can supply the trusted clock's time rather than the raw
    /// wall clock.
    /// </summary>
    LicenseValidation Verify(string compactLicense, Guid expectedDeviceId, DateTimeOffset now);
}
