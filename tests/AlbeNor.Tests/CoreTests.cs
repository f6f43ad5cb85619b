using AlbeNor.Core.Identity;
using AlbeNor.Core.Recovery;
using AlbeNor.Core.Urls;
using Xunit;

namespace AlbeNor.Tests;

public class CoreTests
{
    /// <summary>
    /// The two ids differ only in the last byte.
    /// </summary>
    private const string IdA = "000000000000000000000000000000AA";
    private const string IdB = "000000000000000000000000000000BB";

    [Fact]
    public void Policy_classifies_same_moved_replaced_and_missing_files()
    {
        var stored = Snap.Of(@"C:\Docs\a.txt", "VOL1", IdA);

        // The path comparison ignores case, separator style and a trailing separator.
        var same = FileIdentityPolicyEvaluator.Evaluate(stored, Snap.Of(@"c:/docs/A.TXT/", "VOL1", IdA));
        Assert.Equal(FileIdentityPolicyClassification.StrongContinuity, same.Classification);
        Assert.Equal(FileIdentityPolicyGuidance.AutomaticActivationPermitted, same.Guidance);

        var moved = FileIdentityPolicyEvaluator.Evaluate(stored, Snap.Of(@"C:\Archive\a.txt", "VOL1", IdA));
        Assert.Equal(FileIdentityPolicyClassification.NativeIdentityContinuityWithPathChange, moved.Classification);
        Assert.Equal(FileIdentityEvidenceStrength.Conditional, moved.EvidenceStrength);

        // Same path and volume with a new id is treated as an atomic save, which needs the user to
        // confirm.
        var replaced = FileIdentityPolicyEvaluator.Evaluate(stored, Snap.Of(@"C:\Docs\a.txt", "VOL1", IdB));
        Assert.Equal(FileIdentityPolicyClassification.ConditionalAtomicSaveContinuity, replaced.Classification);
        Assert.Equal(FileIdentityPolicyGuidance.UserConfirmationRequired, replaced.Guidance);

        // The same id on another volume conflicts rather than matching.
        var otherVolume = FileIdentityPolicyEvaluator.Evaluate(stored, Snap.Of(@"C:\Docs\a.txt", "VOL2", IdA));
        Assert.Equal(FileIdentityPolicyClassification.ConflictingStrongEvidence, otherVolume.Classification);

        var missing = FileIdentityPolicyEvaluator.Evaluate(stored, Snap.Of(@"C:\Docs\a.txt", "VOL1", null, exists: false));
        Assert.Equal(FileIdentityPolicyClassification.EvidenceUnavailable, missing.Classification);
        // Unknown reachability gives retry guidance instead of a verdict.
        var unreachable = FileIdentityPolicyEvaluator.Evaluate(stored, Snap.Of(@"C:\Docs\a.txt", "VOL1", IdA, reach: FileCapabilityState.Unknown));
        Assert.Equal(FileIdentityPolicyGuidance.RetryWhenLocationIsAvailable, unreachable.Guidance);

        // With no volume or id on either side, only path continuity can be claimed.
        var pathOnly = FileIdentityPolicyEvaluator.Evaluate(Snap.Of("/tmp/a", null, null), Snap.Of("/tmp/a", null, null));
        Assert.Equal(FileIdentityPolicyClassification.PathOnlyContinuity, pathOnly.Classification);
    }

    /// <summary>
    /// Text with no scheme gets https and loses its fragment. Text with spaces, or a scheme other
    /// than http and https, gives null.
    /// </summary>
    [Theory]
    [InlineData("example.com/a?b=1#top", "https://example.com/a?b=1")]
    [InlineData("http://localhost:8080/x", "http://localhost:8080/x")]
    [InlineData("two words.com", null)]
    [InlineData("ftp://example.com", null)]
    public void Url_identity_normalizes_web_addresses_only(string text, string? expected)
        => Assert.Equal(expected, UrlIdentity.Normalize(text));

    /// <summary>
    /// A $Recycle.Bin below another folder counts only when a SID-like segment follows it.
    /// </summary>
    [Theory]
    [InlineData(@"C:\$Recycle.Bin\S-1-5-21\$R1.txt", true)]
    [InlineData(@"\\?\C:\$RECYCLE.BIN\x", true)]
    [InlineData(@"D:\data\$Recycle.Bin\S-1-5\x", true)]
    [InlineData(@"D:\data\$Recycle.Bin\x", false)]
    [InlineData(@"C:\Docs\a.txt", false)]
    [InlineData("", false)]
    public void System_trash_is_recognized_at_the_root_or_by_sid(string path, bool expected)
        => Assert.Equal(expected, SystemTrash.IsInTrash(path));

    [Fact]
    public void Circuit_breaker_backs_off_longer_after_each_timeout_and_resets_on_success()
    {
        var time = new ManualTime(DateTimeOffset.UnixEpoch);
        var breaker = new CircuitBreaker(time);
        // The \\?\UNC prefix and the share are dropped, and the server name is upper-cased, so
        // every share on one server shares a breaker.
        var root = CircuitBreaker.RootKey(@"\\?\UNC\server\share\a.txt");
        Assert.Equal(@"\\SERVER", root);

        // The first timeout opens the breaker for up to a minute. The second keeps it open past 90
        // s but closed by 120 s. A success resets the backoff to the first length.
        breaker.RecordTimeout(root);
        Assert.True(breaker.IsOpen(root));
        time.Now += TimeSpan.FromMinutes(1);
        Assert.False(breaker.IsOpen(root));

        breaker.RecordTimeout(root);
        time.Now += TimeSpan.FromSeconds(90);
        Assert.True(breaker.IsOpen(root));
        time.Now += TimeSpan.FromSeconds(30);
        Assert.False(breaker.IsOpen(root));

        breaker.RecordSuccess(root);
        breaker.RecordTimeout(root);
        time.Now += TimeSpan.FromMinutes(1);
        Assert.False(breaker.IsOpen(root));
    }
}
