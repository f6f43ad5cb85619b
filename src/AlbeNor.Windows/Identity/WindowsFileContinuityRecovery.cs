using AlbeNor.Core.Identity;

namespace AlbeNor.Windows.Identity;

/// <summary>
/// Восстановление связи с файлом по сохранённому нативному идентификатору: текущий путь разрешается
/// заново, у найденного файла снимаются признаки идентичности и сравниваются с сохранёнными.
/// Без нативного идентификатора, при ошибке разрешения или снятия признаков, а также при
/// недостаточном совпадении возвращается null.
/// </summary>
public sealed class WindowsFileContinuityRecovery : IFileContinuityRecovery
{
    private readonly IFileIdentityPathResolver _pathResolver;
    private readonly IFileIdentityAcquisitionService _acquisition;

    public WindowsFileContinuityRecovery()
        : this(new WindowsFileIdentityPathResolver(), new WindowsFileIdentityAcquisitionService())
    {
    }

    internal WindowsFileContinuityRecovery(
        IFileIdentityPathResolver pathResolver,
        IFileIdentityAcquisitionService acquisition)
    {
        _pathResolver = pathResolver ?? throw new ArgumentNullException(nameof(pathResolver));
        _acquisition = acquisition ?? throw new ArgumentNullException(nameof(acquisition));
    }

    public FileIdentitySnapshot? TryRecover(FileIdentitySnapshot storedEvidence)
    {
        ArgumentNullException.ThrowIfNull(storedEvidence);

        // Без сохранённого нативного идентификатора идентичность не доказать.
        if (!storedEvidence.Identity.NativeFileId.IsPresent)
        {
            return null;
        }

        string? resolved;
        try
        {
            // Any resolver or acquisition exception means recovery failed, not an error for the
            // caller.
            resolved = _pathResolver.ResolveCurrentPath(storedEvidence);
        }
        catch (Exception)
        {
            return null;
        }

        // Путь не разрешён — сравнивать нечего.
        if (string.IsNullOrWhiteSpace(resolved))
        {
            return null;
        }

        FileIdentitySnapshot candidate;
        try
        {
            candidate = _acquisition.Acquire(resolved);
        }
        catch (Exception)
        {
            return null;
        }

        var corroboration = FileIdentityPolicyEvaluator.Evaluate(storedEvidence, candidate);

        // Принимаются только степени доказательства Conclusive и Conditional и классификации, где совпал нативный идентификатор.
        if (corroboration.EvidenceStrength is not (FileIdentityEvidenceStrength.Conclusive or FileIdentityEvidenceStrength.Conditional))
        {
            return null;
        }

        switch (corroboration.Classification)
        {
            case FileIdentityPolicyClassification.StrongContinuity:
            case FileIdentityPolicyClassification.NativeIdentityContinuityWithPathChange:
            case FileIdentityPolicyClassification.NativeIdentityOnlyContinuity:
                break;
            default:
                return null;
        }

        return candidate;
    }
}
