namespace AlbeNor.Licensing;

/// <summary>
/// Keeps this device's licence record: the device id and trial start made on first run, the
/// trusted-time watermark, and a licence the verifier accepts for this device. The clock can move
/// forwards only: a wall clock set back is floored by the watermark and the monotonic clock.
/// </summary>
public sealed class LicenseManager : IDisposable
{
    private readonly ILicenseStore _store;
    private readonly LicensingConfiguration _config;
    private readonly ILicenseActivationService _activation;
    private readonly ILicenseVerifier _verifier;
    private readonly Action<string>? _logger;
    private readonly TimeProvider _time;
    private readonly IMonotonicClock _monotonic;
    private readonly DateTimeOffset _sessionStart;
    private readonly object _gate = new();
    private LicenseRecord _record;

    public LicenseManager(
        ILicenseStore store,
        LicensingConfiguration config,
        ILicenseActivationService activation,
        ILicenseVerifier verifier,
        Action<string>? logger = null,
        TimeProvider? time = null,
        IMonotonicClock? monotonic = null)
    {
        _store = store;
        _config = config;
        _activation = activation;
        _verifier = verifier;
        _logger = logger;
        _time = time ?? TimeProvider.System;
        _monotonic = monotonic ?? new RealMonotonicClock();

        var loaded = store.Load();
        _sessionStart = TrustedClock.EstablishSessionStart(loaded?.LastObservedUtc, _time.GetUtcNow());
        _record = loaded ?? new LicenseRecord { DeviceId = Guid.NewGuid() };
        if (_record.TrialStartedUtc is null) _record = _record with { TrialStartedUtc = _sessionStart };
        Current = new LicenseState(LicenseMode.Expired);
        Checkpoint();
    }

    public LicenseState Current { get; private set; }

    public string? PurchaseUrl => _config.PurchaseUrl;

    public int MaxDevices => _config.MaxDevices;

    /// <summary>Advances and saves the watermark, then works out the mode at that trusted time.</summary>
    public void Checkpoint()
    {
        lock (_gate)
        {
            var candidate = TrustedClock.ComputeCandidate(_sessionStart, _monotonic.Elapsed, _time.GetUtcNow());
            var trusted = TrustedClock.AdvanceWatermark(_record.LastObservedUtc ?? candidate, candidate);
            _record = _record with { LastObservedUtc = trusted };
            Save();

            var started = _record.TrialStartedUtc!.Value;
            Current = _record.License is { } license && _verifier.Verify(license, _record.DeviceId, trusted) == LicenseValidation.Valid
                ? new LicenseState(LicenseMode.Licensed, started, trusted)
                : new LicenseState(TrialPolicy.ComputeMode(started, trusted, _config.TrialDuration), started, trusted, _config.TrialDuration);
        }
    }

    /// <summary>Keeps the licence only when the service activated it and the verifier accepts it here.</summary>
    public async Task<ActivationOutcome> ActivateAsync(string licenseKey, CancellationToken cancellationToken = default)
    {
        var result = await _activation.ActivateAsync(_record.DeviceId, licenseKey.Trim(), cancellationToken).ConfigureAwait(false);
        _logger?.Invoke("Activation: " + result.Outcome);
        if (result.Outcome != ActivationOutcome.Activated) return result.Outcome;
        if (result.License is null || _verifier.Verify(result.License, _record.DeviceId, _time.GetUtcNow()) != LicenseValidation.Valid)
        {
            return ActivationOutcome.InvalidLicense;
        }

        lock (_gate) _record = _record with { License = result.License };
        Checkpoint();
        return ActivationOutcome.Activated;
    }

    /// <summary>Releases this device at the service; on success the licence is dropped and the trial rules apply again.</summary>
    public async Task<bool> DeactivateAsync(CancellationToken cancellationToken = default)
    {
        if (_record.License is not { } license) return false;
        var result = _activation is IInstanceActivationService instances
            ? await instances.DeactivateAsync(_record.DeviceId, license, cancellationToken).ConfigureAwait(false)
            : await _activation.DeactivateAsync(_record.DeviceId, cancellationToken).ConfigureAwait(false);
        _logger?.Invoke("Deactivation: " + result.Outcome);
        if (result.Outcome != ActivationOutcome.Activated) return false;

        lock (_gate) _record = _record with { License = null };
        Checkpoint();
        return true;
    }

    private void Save()
    {
        try
        {
            _store.Save(_record);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger?.Invoke("Licence state not saved: " + ex.GetType().Name);
        }
    }

    public void Dispose() => (_activation as IDisposable)?.Dispose();
}
