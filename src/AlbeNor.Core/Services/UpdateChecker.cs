using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AlbeNor.Core.Services;

/// <summary>The latest version from a release feed.</summary>
public sealed record UpdateCheckResult(
    UpdateStatus Status,
    string? LatestVersion = null,
    string? DownloadUrl = null);

/// <summary>
/// Reads a release feed and compares its version with the running one; any error other than the
/// caller's cancellation, a timeout included, becomes Failed.
/// </summary>
public sealed class UpdateChecker
{
    private readonly string _feedUrl;
    private readonly HttpClient _http;
    private static readonly JsonSerializerOptions Options =
        new(JsonSerializerDefaults.Web);   // case-insensitive property matching

    private sealed record Feed(string? Version, string? Url);

    /// <summary>No feed is configured, so Settings hides the check.</summary>
    public UpdateChecker() : this("") { }

    public UpdateChecker(string feedUrl, HttpClient? client = null)
    {
        _feedUrl = feedUrl;
        // An owned client gets a 10-second timeout; a client passed in keeps its own settings.
        _http = client ?? new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
    }

    /// <summary>False when no feed URL is configured — the check then reports NotConfigured.</summary>
    public bool IsConfigured => !string.IsNullOrWhiteSpace(_feedUrl);

    public async Task<UpdateCheckResult> CheckAsync(
        Version current, CancellationToken cancellationToken = default)
    {
        if (!IsConfigured) { return new UpdateCheckResult(UpdateStatus.NotConfigured); }

        try
        {
            var json = await _http.GetStringAsync(_feedUrl, cancellationToken)
                .ConfigureAwait(false);
            var feed = JsonSerializer.Deserialize<Feed>(json, Options);
            var raw = feed?.Version;
            if (raw is null)
            {
                return new UpdateCheckResult(UpdateStatus.Failed);
            }

            // A leading "v" is dropped, so "v1.4.2" parses as 1.4.2.
            var trimmed = raw.TrimStart('v', 'V');
            if (!Version.TryParse(trimmed, out var latest))
            {
                return new UpdateCheckResult(UpdateStatus.Failed);
            }

            // Version compares each part as a number, so 1.10 is newer than 1.9.
            return latest > current
                ? new UpdateCheckResult(UpdateStatus.Available, trimmed, feed!.Url)
                : new UpdateCheckResult(UpdateStatus.UpToDate, trimmed, feed!.Url);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { throw; }   // cancellation ≠ failure
        catch (Exception) { return new UpdateCheckResult(UpdateStatus.Failed); }
    }
}
