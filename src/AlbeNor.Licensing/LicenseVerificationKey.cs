namespace AlbeNor.Licensing;

/// <summary>
/// License verification key, identified by its key id in the key ring.
/// </summary>
public sealed record LicenseVerificationKey(string KeyId, string PublicKeyHex);
