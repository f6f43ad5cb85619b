namespace AlbeNor.Licensing;

/// <summary>
/// Trial, licensed and expired are the three states the application can be in.
/// </summary>
public enum LicenseMode { Trial, Licensed, Expired }

public enum LicenseValidation
{
    /// <summary>Not a compact license token.</summary>
    Malformed,

    /// <summary>Key id not in the configured verification key ring.</summary>
    UnknownKey,

    /// <summary>Signature verification failed — tampered or mis-keyed.</summary>
    SignatureInvalid,

    /// <summary>Version not supported by this build.</summary>
    UnsupportedVersion,

    WrongProduct,
    WrongDevice,
    Expired,
    /// <summary>
    /// Valid is the only member that accepts the license; every other member rejects it.
    /// </summary>
    Valid,
}
