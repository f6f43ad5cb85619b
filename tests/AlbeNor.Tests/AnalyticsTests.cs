/*
 * Drives the analytics client end to end against LocalReceiver, a local HTTP endpoint whose
 * received bodies, answer and status the tests read or set. Each Client call builds a new client
 * over the same data folder, so consecutive calls behave like separate launches that share
 * whatever the store saved. The last test checks UpdateChecker against the same kind of receiver,
 * including a malformed feed, a closed port and a server that never answers.
 */
using AlbeNor.Core.Analytics;
using AlbeNor.Core.Services;
using AlbeNor.Windows.Analytics;
using AlbeNor.Windows.Paths;
using Xunit;

namespace AlbeNor.Tests;

public class AnalyticsTests
{
    private static AnalyticsClient Client(AppPaths paths, string setting, string endpoint)
    {
        // The setting text and the folder's redirection decide the mode; an empty setting resolves
        // to Off, as the first test shows.
        var mode = AnalyticsModeResolver.Resolve(setting, paths.IsRedirected);
        return new AnalyticsClient(AnalyticsConfiguration.AlbeNorProduction.WithQaOverride(mode, endpoint), mode,
            WindowsAnalyticsStoreFactory.Create(paths, mode), new HttpAnalyticsTransport(), "1.2.3", paths.Channel);
    }

    [Fact]
    public async Task Off_by_default_sends_and_writes_nothing()
    {
        using var dir = new TempDir();
        using var receiver = new LocalReceiver();
        var paths = new AppPaths(dir.Path);
        Assert.Equal(AnalyticsMode.Off, AnalyticsModeResolver.Resolve(null, false));
        var client = Client(paths, "", receiver.Url);
        await client.RecordLaunchAsync();
        await client.RecordLicenseDeactivatedAsync();
        // In Off mode nothing is sent and no analytics file is created, so no install id exists
        // yet.
        Assert.Empty(receiver.Bodies);
        Assert.False(File.Exists(paths.AnalyticsFile));
    }

    [Fact]
    public async Task The_first_launch_is_counted_once_per_installation_then_launches_and_licence_events()
    {
        using var dir = new TempDir();
        using var receiver = new LocalReceiver();
        var paths = new AppPaths(dir.Path);

        await Client(paths, "test", receiver.Url).RecordLaunchAsync();
        await Client(paths, "test", receiver.Url).RecordLaunchAsync();
        await Client(paths, "test", receiver.Url).RecordLicenseActivationFailedAsync("server said: bad key");

        var sent = receiver.Bodies.ToArray();
        // Three calls yield four bodies, exactly one of them first_launch, which carries the
        // install id that the later body sent[1] leaves out.
        Assert.Equal(4, sent.Length);
        Assert.Contains("\"event\":\"first_launch\"", sent[0]);
        Assert.Contains("\"installId\":", sent[0]);
        Assert.Contains("\"test\":true", sent[0]);
        Assert.Single(sent, body => body.Contains("first_launch"));
        Assert.DoesNotContain("installId", sent[1]);
        // The free-text failure message is reported as the category other.
        Assert.Contains("\"reason\":\"other\"", sent[3]);
    }

    [Fact]
    public async Task An_unreachable_endpoint_is_silent_and_the_first_launch_goes_out_later_with_the_same_id()
    {
        using var dir = new TempDir();
        var paths = new AppPaths(dir.Path);
        string unreachable;
        // The receiver is disposed at once, so its URL points at a closed port and sending fails.
        using (var closed = new LocalReceiver()) unreachable = closed.Url;
        await Client(paths, "test", unreachable).RecordLaunchAsync();
        // The install id is saved even though the send failed.
        var id = new FileAnalyticsStore(paths.AnalyticsFile).Load()!.InstallId;

        using var receiver = new LocalReceiver();
        await Client(paths, "test", receiver.Url).RecordLaunchAsync();
        // The retried first_launch carries the id saved during the failed attempt, in D format
        // (hyphenated, without braces), and only after delivery is the acknowledgement stored.
        Assert.Contains(id.ToString("D"), receiver.Bodies.First());
        Assert.True(new FileAnalyticsStore(paths.AnalyticsFile).Load()!.FirstLaunchAcknowledged);

        receiver.Status = 500;
        // A 500 answer counts as not delivered.
        Assert.False(await new HttpAnalyticsTransport().SendAsync(receiver.Url, "{}", CancellationToken.None));
        // With this override endpoint the client reports itself inactive.
        Assert.False(Client(paths, "test", "http://example.com/count").IsActive);
    }

    [Fact]
    public async Task The_update_check_reads_the_feed_and_reports_newer_same_or_failure()
    {
        using var feed = new LocalReceiver();
        var checker = new UpdateChecker(feed.Url);
        feed.Answer = """{"version":"v1.10.0","url":"https://example.com/download"}""";
        var newer = await checker.CheckAsync(new Version(1, 9));
        // 1.10.0 beats 1.9 because versions compare by number, not as text, and the leading v is
        // dropped from the reported version.
        Assert.Equal((UpdateStatus.Available, "1.10.0", "https://example.com/download"), (newer.Status, newer.LatestVersion, newer.DownloadUrl));
        Assert.Equal(UpdateStatus.UpToDate, (await checker.CheckAsync(new Version(1, 10, 0))).Status);

        feed.Answer = "{ not json";
        Assert.Equal(UpdateStatus.Failed, (await checker.CheckAsync(new Version(1, 0))).Status);
        feed.Dispose();
        // After disposal the feed URL refuses connections, which also ends as Failed rather than
        // an exception.
        Assert.Equal(UpdateStatus.Failed, (await checker.CheckAsync(new Version(1, 0))).Status);
        Assert.False(new UpdateChecker().IsConfigured);

        // Port 0 lets the system pick a free port; the listener accepts connections but never
        // answers, so only the 200 ms client timeout ends the check, which must then report
        // Failed.
        var silent = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        silent.Start();
        using var slow = new HttpClient { Timeout = TimeSpan.FromMilliseconds(200) };
        var timedOut = await new UpdateChecker($"http://127.0.0.1:{((System.Net.IPEndPoint)silent.LocalEndpoint).Port}/", slow).CheckAsync(new Version(1, 0));
        silent.Stop();
        Assert.Equal(UpdateStatus.Failed, timedOut.Status);
    }
}
