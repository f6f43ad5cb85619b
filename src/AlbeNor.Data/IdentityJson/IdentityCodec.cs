using System.Text.Json;
using System.Text.Json.Serialization;
using AlbeNor.Core.Abstractions;
using AlbeNor.Core.Identity;

namespace AlbeNor.Data.IdentityJson;

/// <summary>Stores a file identity snapshot as JSON in an envelope that carries its version.</summary>
public sealed class IdentityCodec : IIdentityCodec
{
    private static readonly JsonSerializerOptions Options = new()
    {
        Converters = { new JsonStringEnumConverter(), new EvidenceConverterFactory() },
    };

    public int CurrentVersion => 1;

    public string Encode(FileIdentitySnapshot snapshot) =>
        JsonSerializer.Serialize(new Envelope(CurrentVersion, snapshot), Options);

    public bool TryDecode(int? version, string json, out FileIdentitySnapshot? snapshot)
    {
        snapshot = null;
        if (version != CurrentVersion) return false;
        try
        {
            var envelope = JsonSerializer.Deserialize<Envelope>(json, Options);
            if (envelope?.Version != CurrentVersion || envelope.Snapshot is null) return false;
            snapshot = envelope.Snapshot;
            return true;
        }
        catch (Exception ex) when (ex is JsonException or ArgumentException or InvalidOperationException or NotSupportedException)
        {
            return false;
        }
    }

    private sealed record Envelope(int? Version, FileIdentitySnapshot? Snapshot);

    private sealed record EvidenceDto<T>(FileEvidenceState State, T? Value, string? Detail, int? NativeErrorCode);

    private sealed class EvidenceConverterFactory : JsonConverterFactory
    {
        public override bool CanConvert(Type type) =>
            type.IsGenericType && type.GetGenericTypeDefinition() == typeof(FileEvidence<>);

        public override JsonConverter CreateConverter(Type type, JsonSerializerOptions options) =>
            (JsonConverter)Activator.CreateInstance(typeof(EvidenceConverter<>).MakeGenericType(type.GetGenericArguments()))!;
    }

    private sealed class EvidenceConverter<T> : JsonConverter<FileEvidence<T>>
    {
        public override FileEvidence<T> Read(ref Utf8JsonReader reader, Type type, JsonSerializerOptions options)
        {
            var dto = JsonSerializer.Deserialize<EvidenceDto<T>>(ref reader, options)
                ?? throw new JsonException("Evidence is missing.");
            return dto.State switch
            {
                FileEvidenceState.Present => FileEvidence<T>.Present(dto.Value!),
                FileEvidenceState.Unavailable => FileEvidence<T>.Unavailable(dto.Detail, dto.NativeErrorCode),
                FileEvidenceState.Unsupported => FileEvidence<T>.Unsupported(dto.Detail, dto.NativeErrorCode),
                _ => FileEvidence<T>.Failed(dto.Detail ?? "failed", dto.NativeErrorCode),
            };
        }

        public override void Write(Utf8JsonWriter writer, FileEvidence<T> value, JsonSerializerOptions options)
        {
            value.TryGetValue(out var present);
            JsonSerializer.Serialize(writer, new EvidenceDto<T>(value.State, present, value.Detail, value.NativeErrorCode), options);
        }
    }
}
