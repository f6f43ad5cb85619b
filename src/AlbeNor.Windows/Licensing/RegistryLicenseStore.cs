using Microsoft.Win32;
using AlbeNor.Core.Abstractions;
using AlbeNor.Licensing;

namespace AlbeNor.Windows.Licensing;

/// <summary>The licence backup copy: <c>HKCU\Software\AlbeNor\State</c>, REG_BINARY under DPAPI.</summary>
public sealed class RegistryLicenseStore : ILicenseStore
{
    private string _subKey;
    private string _valueName;

    public RegistryLicenseStore(string subKey = @"Software\AlbeNor\State", string valueName = "Lic")
    {
        _subKey = subKey;
        _valueName = valueName;
    }

    public LicenseRecord? Load()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(_subKey);
            // A missing key or a value of another type both read as no license.
            if (key?.GetValue(_valueName) is not byte[] raw)
            {
                return null;
            }

            return LicenseRecord.FromBytes(Dpapi.Unprotect(raw));
        }
        catch (Exception ex) when (ex is IOException or System.Security.SecurityException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    public void Save(LicenseRecord record)
    {
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(_subKey);
            key.SetValue(_valueName, Dpapi.Protect(record.ToBytes()), RegistryValueKind.Binary);
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException)
        {
            // Permission errors are rethrown as IOException so callers handle registry and file
            // failures the same way.
            throw new IOException("Registry copy not writable.", ex);
        }
    }
}

/// <summary>Chooses the licence store: a DPAPI file in the licence folder, with a registry copy when the data area was not moved.</summary>
public static class WindowsLicenseStoreFactory
{
    /// <summary>The primary layer is the DPAPI file in the licence folder; the HKCU copy is added only for a data area that was not moved, so a moved area leaves the user's registry alone.</summary>
    public static ILicenseStore Create(IAppPaths paths)
    {
        var primary = new DpapiFileLicenseStore(paths.LicenseDirectory);
        // A moved data area gets the file layer only, with no copy in the real profile's registry.
        return paths.IsRedirected
            ? primary
            : new RedundantLicenseStore(primary, new RegistryLicenseStore());
    }
}
