using System.Text.Json;
using System.Text.Json.Serialization;

namespace AlbeNor.Core.Analytics;

/// <summary>
/// The anonymous-installation-count payload: one fixed event, no per-person
/// identifier, nothing identifying about the machine beyond the random
/// <see cref="InstallId"/> sent with the first launch.
/// </summary>
public sealed record AnalyticsPayload(
    int V,
    string Event,
    string App,
    string AppVersion,
    string Channel,
    bool Test,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? InstallId,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Reason = null);

/// <summary>
/// Reports to the maintainer's own reception, never on the critical path:
///
/// - it runs under its own tight timeout;
/// - it swallows every transport failure — no connectivity, a malformed or unset
///   endpoint, an unwritable state file — because losing a count must never cost
///   anything the person asked for.
/// </summary>
public sealed class AnalyticsClient
{
    /// <summary>
    /// Written as the payload's "v" field, so a receiver can tell apart payload shapes if the
    /// schema ever grows.
    /// </summary>
    public const int SchemaVersion = 1;

    /// <summary>The fixed vocabulary of a refused activation, so no code goes out.</summary>
    private static readonly HashSet<string> ActivationFailureReasons =
        new(StringComparer.Ordinal)
        {
            "invalid_license",
            "wrong_product",
            "device_limit_reached"
        };

    /// <summary>
    /// Web defaults give camelCase names, so the record's properties go out as "v", "event",
    /// "appVersion", "installId" and so on.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions =
        new(JsonSerializerDefaults.Web);

    private readonly AnalyticsConfiguration _config;
    private readonly AnalyticsMode _mode;
    private readonly IAnalyticsStore _store;
    private readonly IAnalyticsTransport _transport;
    private readonly string _appVersion;
    private readonly string _channel;

    /// <summary>
    /// Serialises the first-launch handshake so it sends once. Concurrent callers
    /// at first run would otherwise let the load → send → save window report a
    /// new installation twice.
    /// </summary>
    private readonly SemaphoreSlim _firstLaunchGate = new(1, 1);

    public AnalyticsClient(
        AnalyticsConfiguration config,
        AnalyticsMode mode,
        IAnalyticsStore store,
        IAnalyticsTransport transport,
        string appVersion,
        Abstractions.AppChannel channel)
    {
        _config = config;
        _mode = mode;
        _store = store;
        _transport = transport;
        _appVersion = appVersion;
        // Any channel other than Store reports as "direct", so only two channel strings ever
        // leave.
        _channel = channel == Abstractions.AppChannel.Store ? "store" : "direct";
    }

    public AnalyticsMode Mode => _mode;

    /// <summary>
    /// False for a client that can never report anything: analytics off, or no
    /// usable HTTPS (or loopback HTTP) endpoint.
    /// </summary>
    public bool IsActive =>
        _mode != AnalyticsMode.Off
        && Uri.TryCreate(_config.Endpoint, UriKind.Absolute, out var uri)
        && (uri.Scheme == Uri.UriSchemeHttps
            || (uri.Scheme == Uri.UriSchemeHttp && uri.IsLoopback));

    /// <summary>
    /// Called once at startup and never awaited by the UI: the first launch is a
    /// single small request under <see cref="AnalyticsConfiguration.Timeout"/>.
    /// Idempotent — the random ID is written before the send is attempted, so a
    /// launch offline counts once, the next time there is a way out.
    /// </summary>
    public async Task RecordLaunchAsync()
    {
        // An inactive client returns before touching the store, so with analytics off no state
        // file is read or written.
        if (!IsActive)
        {
            return;
        }

        try
        {
            await SendFirstLaunchOnceAsync().ConfigureAwait(false);
            // The first-launch handshake runs first and is awaited, so an app launch never goes
            // out ahead of it in the same call.
            if (_config.SendAppLaunch)
            {
                await SendAsync(Build(AnalyticsEvents.AppLaunch)).ConfigureAwait(false);
            }
        }
        catch (Exception)
        {
            // Deliberately swallowed. See the class comment.
        }
    }

    public Task RecordLicenseActivationSucceededAsync() =>
        SendEventAsync(Build(AnalyticsEvents.LicenseActivationSuccess));

    /// <summary>
    /// Any reason outside the fixed set is sent as "other", so a caller's free text or a server
    /// message never reaches the payload.
    /// </summary>
    public Task RecordLicenseActivationFailedAsync(string reason) =>
        SendEventAsync(Build(
            AnalyticsEvents.LicenseActivationFailed,
            reason: ActivationFailureReasons.Contains(reason) ? reason : "other"));

    public Task RecordLicenseDeactivatedAsync() =>
        SendEventAsync(Build(AnalyticsEvents.LicenseDeactivated));

    private async Task SendEventAsync(AnalyticsPayload payload)
    {
        if (!IsActive)
        {
            return;
        }

        try
        {
            await SendAsync(payload).ConfigureAwait(false);
        }
        catch (Exception)
        {
            // A count that did not go out goes without.
        }
    }

    private async Task SendFirstLaunchOnceAsync()
    {
        await _firstLaunchGate.WaitAsync().ConfigureAwait(false);
        try
        {
            var state = SafeLoad();
            // Only an acknowledged state stops here; a stored but unacknowledged state falls
            // through and resends with the same ID.
            if (state is { FirstLaunchAcknowledged: true })
            {
                return;
            }

            // A null state also covers an unreadable store, which then mints a new ID; that can
            // count an installation twice.
            if (state is null)
            {
                state = new AnalyticsState(Guid.NewGuid(), FirstLaunchAcknowledged: false);

                // Persist the identity before sending, so a retried launch reports
                // the same installation instead of minting a new one each time.
                if (!SafeSave(state))
                {
                    // If the new ID cannot be kept, sending it would create an identity no later
                    // launch can repeat, so nothing is sent.
                    return;
                }
            }

            if (await SendAsync(Build(AnalyticsEvents.FirstLaunch, state.InstallId.ToString("D")))
                .ConfigureAwait(false))
            {
                // A failed save here leaves the flag unset, so the next launch sends the first
                // launch again with the same ID.
                SafeSave(state with { FirstLaunchAcknowledged = true });
            }
        }
        finally
        {
            // Released in finally so an exception from the transport never leaves later callers
            // waiting on the gate forever.
            _firstLaunchGate.Release();
        }
    }

    private AnalyticsPayload Build(
        string eventName, string? installId = null, string? reason = null) =>
        new(
            SchemaVersion,
            eventName,
            "albenor",
            _appVersion,
            _channel,
            Test: _mode == AnalyticsMode.Test,
            InstallId: installId,
            Reason: reason);

    /// <summary>
    /// Public so the exact wire format can be checked without a transport.
    /// </summary>
    public static string Serialize(AnalyticsPayload payload) =>
        JsonSerializer.Serialize(payload, JsonOptions);

    /// <summary>
    /// One POST, bounded by <see cref="AnalyticsConfiguration.Timeout"/>. Nobody
    /// waits on it, so it stops waiting for the answer promptly instead.
    /// </summary>
    private async Task<bool> SendAsync(AnalyticsPayload payload)
    {
        // The transport gets the configured timeout, for example 3 seconds; the delay race below
        // gives it 250 ms more, 3.25 seconds in all.
        using var timeout = new CancellationTokenSource(_config.Timeout);
        using var stopWaiting = new CancellationTokenSource();

        // The transport honours its token; some do not promptly. Racing the send
        // against a delay bounds the actual wall time regardless.
        var send = _transport.SendAsync(_config.Endpoint, Serialize(payload), timeout.Token);
        var finished = await Task.WhenAny(
            send, Task.Delay(_config.Timeout + TimeSpan.FromMilliseconds(250), stopWaiting.Token))
            .ConfigureAwait(false);
        // Cancels the delay once the race is decided, so a finished send leaves no timer running.
        stopWaiting.Cancel();

        // A send that lost the race counts as not acknowledged and is not awaited, so its later
        // result or exception is never observed here.
        return ReferenceEquals(finished, send) && await send.ConfigureAwait(false);
    }

    /// <summary>
    /// Only I/O, access and security failures read as "nothing stored"; any other exception
    /// propagates to the caller's catch.
    /// </summary>
    private AnalyticsState? SafeLoad()
    {
        try
        {
            return _store.Load();
        }
        catch (Exception ex) when (
            ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            return null;
        }
    }

    /// <summary>
    /// Returns false rather than throwing, so the first-launch path can decide not to send an ID it
    /// failed to keep.
    /// </summary>
    private bool SafeSave(AnalyticsState state)
    {
        try
        {
            _store.Save(state);
            return true;
        }
        catch (Exception ex) when (
            ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            return false;
        }
    }
}
