/*
 * Holds immutable licensing settings with built-in defaults; Default keeps every default, while
 * AlbeNorProduction overrides only the store product and variant ids and purchase link, leaving
 * trial length, device cap and key ring unchanged.
 */
namespace AlbeNor.Licensing;

public sealed record LicensingConfiguration
{
    /// <summary>Trial window from first run.</summary>
    public TimeSpan TrialDuration { get; init; } = TimeSpan.FromDays(5);

    /// <summary>Per-license device cap.</summary>
    public int MaxDevices { get; init; } = 3;

    public string ProductId { get; init; } = "albenor";

    /// <summary>
    /// Starts as an empty key ring, so no key id matches until keys are supplied.
    /// </summary>
    public IReadOnlyList<LicenseVerificationKey> VerificationKeys { get; init; } = [];

    public string? ActivationBaseUrl { get; init; }

    public string? PurchaseUrl { get; init; }

    public long? LemonSqueezyProductId { get; init; }

    public long? LemonSqueezyVariantId { get; init; }

    public string LemonSqueezyLicenseApi { get; init; } = "https://api.lemonsqueezy.com/v1/licenses";

    /// <summary>
    /// Is one shared instance; derive variants with a with-expression, since properties are
    /// init-only.
    /// </summary>
    public static LicensingConfiguration Default { get; } = new();

    /// <summary>Production configuration: the store's product and variant ids and the purchase page.</summary>
    public static LicensingConfiguration AlbeNorProduction { get; } = new()
    {
        LemonSqueezyProductId = 1484495,
        LemonSqueezyVariantId = 2313514,
        PurchaseUrl = "https://store.example/buy",
    };
}
