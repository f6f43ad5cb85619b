/*
 * Wraps a 16-byte native file identifier held as 32 upper-case hex characters. FromBytes
 * hex-encodes raw bytes and passes them through the same validation.
 */
namespace AlbeNor.Core.Identity;

public sealed record NativeFileId
{
    public const int ByteLength = 16;

    public NativeFileId(string hexValue)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(hexValue);
        // Needs exactly 32 hex digits, so a "0x" prefix or 31 characters is rejected.
        if (hexValue.Length != ByteLength * 2 || hexValue.Any(c => !Uri.IsHexDigit(c)))
        {
            throw new ArgumentException(
                "A native file ID must contain exactly 16 bytes of hexadecimal data.",
                nameof(hexValue));
        }

        // Upper-casing makes "ab…" and "AB…" equal under record equality.
        HexValue = hexValue.ToUpperInvariant();
    }

    public string HexValue { get; }

    public static NativeFileId FromBytes(ReadOnlySpan<byte> bytes)
    {
        if (bytes.Length != ByteLength)
        {
            throw new ArgumentException(
                "A native file ID must contain exactly 16 bytes.",
                nameof(bytes));
        }

        return new NativeFileId(Convert.ToHexString(bytes));
    }

    public override string ToString() => HexValue;
}
