/*
 * Holds one piece of evidence about a file: a state, an optional trimmed detail and native error
 * code, and a value only when the state is Present. The private constructor makes the factories
 * the only way in. Present rejects null and blank strings, Failed demands a detail, and
 * Unavailable and Unsupported store the default value. Callers read the value through TryGetValue
 * or RequireValue, and both are gated on IsPresent.
 */
using System.Diagnostics.CodeAnalysis;

namespace AlbeNor.Core.Identity;

public sealed record FileEvidence<T>
{
    private readonly T? _value;

    private FileEvidence(
        FileEvidenceState state,
        T? value,
        string? detail,
        int? nativeErrorCode)
    {
        State = state;
        _value = value;
        // A blank detail is stored as null and any other detail is trimmed, so "  timeout "
        // becomes "timeout".
        Detail = string.IsNullOrWhiteSpace(detail) ? null : detail.Trim();
        NativeErrorCode = nativeErrorCode;
    }

    public static FileEvidence<T> Present(T value)
    {
        ArgumentNullException.ThrowIfNull(value);
        if (value is string text && string.IsNullOrWhiteSpace(text))
        {
            throw new ArgumentException("Present string evidence cannot be empty.",
                nameof(value));
        }

        return new FileEvidence<T>(
            FileEvidenceState.Present,
            value,
            null,
            null);
    }

    public static FileEvidence<T> Unavailable(
        string? detail = null,
        int? nativeErrorCode = null) =>
            new(FileEvidenceState.Unavailable, default, detail, nativeErrorCode);

    public static FileEvidence<T> Unsupported(
        string? detail = null,
        int? nativeErrorCode = null) =>
            new(FileEvidenceState.Unsupported, default, detail, nativeErrorCode);

    public static FileEvidence<T> Failed(
        string detail,
        int? nativeErrorCode = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(detail);
        return new FileEvidence<T>(FileEvidenceState.Failed, default, detail,
            nativeErrorCode);
    }

    public FileEvidenceState State { get; }
    public string? Detail { get; }
    public int? NativeErrorCode { get; }

    [MemberNotNullWhen(true, nameof(_value))]
    public bool IsPresent => State == FileEvidenceState.Present;

    public bool TryGetValue([MaybeNullWhen(false)] out T value)
    {
        value = _value;
        return IsPresent;
    }

    /// <summary>
    /// Outside Present this throws and names the state, e.g. "Evidence is Failed, not present."
    /// </summary>
    public T RequireValue() =>
        IsPresent
            ? _value!
            : throw new InvalidOperationException(
                $"Evidence is {State}, not present.");
}
