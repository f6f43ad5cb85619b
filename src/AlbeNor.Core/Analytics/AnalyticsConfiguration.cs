using System.Text;

namespace AlbeNor.Core.Analytics;

/// <summary>Where and how the count is reported.</summary>
public sealed record AnalyticsConfiguration(string Endpoint, TimeSpan Timeout, bool SendAppLaunch)
{
    public static AnalyticsConfiguration AlbeNorProduction { get; } =
        new("https://analytics.example/v1/events", TimeSpan.FromSeconds(3), SendAppLaunch: true);

    /// <summary>A test build may report to another endpoint; a live build keeps this one.</summary>
    public AnalyticsConfiguration WithQaOverride(AnalyticsMode mode, string? endpointOverride) =>
        mode == AnalyticsMode.Test && !string.IsNullOrWhiteSpace(endpointOverride)
            ? this with { Endpoint = endpointOverride.Trim() }
            : this;
}

public static class AnalyticsModeResolver
{
    /// <summary>
    /// "live" or "test" opts in; anything else, or nothing, is Off. A redirected data area never
    /// reports live, so a trial copy is counted as a test.
    /// </summary>
    public static AnalyticsMode Resolve(string? setting, bool isRedirected) => setting?.Trim().ToLowerInvariant() switch
    {
        "live" => isRedirected ? AnalyticsMode.Test : AnalyticsMode.Live,
        "test" => AnalyticsMode.Test,
        _ => AnalyticsMode.Off,
    };
}

/// <summary>POSTs the JSON document; a 2xx answer is a yes.</summary>
public sealed class HttpAnalyticsTransport(HttpClient? client = null) : IAnalyticsTransport
{
    private readonly HttpClient _http = client ?? new HttpClient();

    public async Task<bool> SendAsync(string endpoint, string json, CancellationToken cancellationToken)
    {
        using var content = new StringContent(json, Encoding.UTF8, "application/json");
        using var response = await _http.PostAsync(endpoint, content, cancellationToken).ConfigureAwait(false);
        return response.IsSuccessStatusCode;
    }
}
