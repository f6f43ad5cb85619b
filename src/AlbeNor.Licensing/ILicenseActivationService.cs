/*
 * Activates or deactivates a device's licence asynchronously, each call answering with an
 * ActivationResult outcome.
 */
namespace AlbeNor.Licensing;

public interface ILicenseActivationService
{
    Task<ActivationResult> ActivateAsync(Guid deviceId, string licenseKey, CancellationToken cancellationToken = default);

    Task<ActivationResult> DeactivateAsync(Guid deviceId, CancellationToken cancellationToken = default);
}
