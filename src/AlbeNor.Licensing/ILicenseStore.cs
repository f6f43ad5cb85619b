namespace AlbeNor.Licensing;

public interface ILicenseStore
{
    /// <summary>
    /// Returns null when nothing readable is saved.
    /// </summary>
    LicenseRecord? Load();

    void Save(LicenseRecord record);
}
