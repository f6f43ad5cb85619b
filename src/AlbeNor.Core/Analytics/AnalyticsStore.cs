namespace AlbeNor.Core.Analytics;

/// <summary>
/// Holds the minimal lightweight analytics identity state. Implementations
/// do not verify the identifier represents a real installation or survives
/// reinstall, migration, or device replacement. Devices can still be counted
/// more than once, and there is no authenticity, integrity, or anti-tampering
/// protection.
/// </summary>
public interface IAnalyticsStore
{
    /// <summary>
    /// Returns null when nothing valid is stored.
    /// </summary>
    AnalyticsState? Load();

    /// <summary>
    /// Callers treat I/O, access and security exceptions as a failed save rather than a crash.
    /// </summary>
    void Save(AnalyticsState state);
}

/// <summary>
/// The lightweight local record retained to reduce resends of the first-launch
/// count. It carries no verified proof of matching an installation, account,
/// file location, or device.
///
/// This is not encrypted or otherwise protected storage.
/// </summary>
public sealed record AnalyticsState(Guid InstallId, bool FirstLaunchAcknowledged);

public interface IAnalyticsTransport
{
    /// <summary>
    /// One POST of a JSON document. Returns whether the receiving end said yes.
    /// Throws on no network; the caller counts that as "nothing".
    /// </summary>
    Task<bool> SendAsync(string endpoint, string json, CancellationToken cancellationToken);
}
