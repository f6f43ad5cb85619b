using System.Text.Json;
using System.Text.Json.Serialization;

namespace AlbeNor.Core.Analytics;

/// <summary>
/// The fixed vocabulary of a counted event, so no free text and no personal
/// content ever leaves.
/// </summary>
public static class AnalyticsEvents
{
    /// <summary>Sent once per installation.</summary>
    public const string FirstLaunch = "first_launch";

    /// <summary>
    /// Sent on every launch, only while SendAppLaunch is set.
    /// </summary>
    public const string AppLaunch = "app_launch";

    public const string LicenseActivationSuccess = "license_activation_success";
    /// <summary>
    /// Sent with a reason limited to the fixed failure set or "other".
    /// </summary>
    public const string LicenseActivationFailed = "license_activation_failed";

    public const string LicenseDeactivated = "license_deactivated";
}

/// <summary>
/// Whether the build reports at all, and how.
/// </summary>
public enum AnalyticsMode
{
    /// <summary>Reports to the configured endpoint.</summary>
    Live,

    /// <summary>
    /// Runs the whole mechanism — schema, random ID, timeout, fail-silent — but
    /// marks every payload as a test, so the release count can leave it out.
    /// </summary>
    Test,

    /// <summary>Never reports; nothing is written.</summary>
    Off
}
