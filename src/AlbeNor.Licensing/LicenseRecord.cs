using System.Text.Json;
using System.Text.Json.Serialization;

namespace AlbeNor.Licensing;

/// <summary>
/// In-memory representation of the licensing state that gets serialized
/// to persistent storage.
/// </summary>
public sealed record LicenseRecord
{
    public const int CurrentSchemaVersion = 1;

    /// <summary>
    /// Defaults to the current version so records built in code always serialize with the version
    /// FromBytes accepts.
    /// </summary>
    public int SchemaVersion { get; init; } = CurrentSchemaVersion;

    public required Guid DeviceId { get; init; }

    public DateTimeOffset? TrialStartedUtc { get; init; }

    /// <summary>
    /// The latest wall-clock UTC value observed by the app. Used to detect that the system
    /// clock has been moved backwards. Strictly monotonic from the app's perspective.
    /// May be null on a brand-new device that has never persisted a record.
    /// </summary>
    public DateTimeOffset? LastObservedUtc { get; init; }

    public string? License { get; init; }

    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = false,
    };

    public byte[] ToBytes() => JsonSerializer.SerializeToUtf8Bytes(this, Options);

    /// <summary>
    /// Deserializes a record from bytes. Returns null if the bytes cannot be parsed
    /// or if the schema version is unrecognized — callers must then create a fresh record.
    /// </summary>
    public static LicenseRecord? FromBytes(byte[] bytes)
    {
        try
        {
            // Deserialize returns null for the JSON literal null, and the pattern below turns that
            // into a null result too.
            var record = JsonSerializer.Deserialize<LicenseRecord>(bytes, Options);

            // A record written under any other schema version is rejected as unreadable rather
            // than interpreted, so callers start a fresh record instead.
            return record is { SchemaVersion: CurrentSchemaVersion } ? record : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
