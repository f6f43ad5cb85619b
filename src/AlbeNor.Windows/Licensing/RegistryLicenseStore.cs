using Microsoft.Win32;
using AlbeNor.Core.Abstractions;
using AlbeNor.Licensing;

namespace AlbeNor.Windows.Licensing;

/// <summary>Резервная копия лицензии: <c>HKCU\Software\AlbeNor\State</c>, REG_BINARY под DPAPI.</summary>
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

/// <summary>Выбор хранилища лицензии: файл DPAPI в папке лицензии, с копией в реестре, если область данных не перенесена.</summary>
public static class WindowsLicenseStoreFactory
{
    /// <summary>Основной слой — файл DPAPI в папке лицензии; копия в HKCU добавляется только для неперенесённой области данных, чтобы перенесённая область не трогала реестр пользователя.</summary>
    public static ILicenseStore Create(IAppPaths paths)
    {
        var primary = new DpapiFileLicenseStore(paths.LicenseDirectory);
        // Перенесённая область данных — только файловый слой, без копии в реестре настоящего профиля.
        return paths.IsRedirected
            ? primary
            : new RedundantLicenseStore(primary, new RegistryLicenseStore());
    }
}
