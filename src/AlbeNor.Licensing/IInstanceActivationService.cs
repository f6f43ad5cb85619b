namespace AlbeNor.Licensing;

/// <summary>
/// Per-license, per-device activation against the license service.
/// </summary>
public interface IInstanceActivationService : ILicenseActivationService
{
    /// <summary>
    /// This overload takes the license alongside the device id, since activation is per license and
    /// per device.
    /// </summary>
    Task<ActivationResult> DeactivateAsync(Guid deviceId, string license, CancellationToken cancellationToken = default);
}
