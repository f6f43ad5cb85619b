/*
 * Keeps one license record in license.dat in the given folder. Save serializes the record,
 * protects it with Dpapi, Base64-encodes it and writes it atomically, and Load reverses these
 * steps.
 */
using AlbeNor.Core.Services;
using AlbeNor.Licensing;

namespace AlbeNor.Windows.Licensing;

/// <summary>The primary layer: the file license.dat in the licence folder, DPAPI in the user's scope, Base64.</summary>
public sealed class DpapiFileLicenseStore : ILicenseStore
{
    private string _directory;

    public DpapiFileLicenseStore(string directory) => _directory = directory;

    private string FilePath => Path.Combine(_directory, "license.dat");

    public LicenseRecord? Load()
    {
        try
        {
            if (!File.Exists(FilePath))
            {
                return null;
            }

            var protectedBytes = Convert.FromBase64String(AppDataWriter.ReadAllText(FilePath));
            return LicenseRecord.FromBytes(Dpapi.Unprotect(protectedBytes));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or FormatException)
        {
            // A missing, locked, malformed or undecryptable file reads as no license rather than
            // an error; Dpapi reports a failed decryption as an IOException, which is caught here.
            return null;
        }
    }

    public void Save(LicenseRecord record)
    {
        var protectedBytes = Dpapi.Protect(record.ToBytes());
        AppDataWriter.AtomicWriteAllText(FilePath, Convert.ToBase64String(protectedBytes));
    }
}
