namespace AlbeNor.Licensing;

public interface ILicenseStore
{
    /// <summary>
    /// Returns a record rather than a nullable, so the store itself decides what stands for nothing
    /// saved.
    /// </summary>
    LicenseRecord Load();

    void Save(LicenseRecord record);
}
