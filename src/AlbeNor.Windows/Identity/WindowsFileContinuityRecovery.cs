using AlbeNor.Core.Identity;

namespace AlbeNor.Windows.Identity;

/// <summary>
/// Recovers the link to a file by its stored native id: the current path is resolved again,
/// and the identity evidence of the file found there is acquired and compared with the stored one.
/// Without a native id, when resolving or acquiring fails, or when the evidence does not match
/// well enough, the result is null.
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

        // Without a stored native id the identity cannot be proven.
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

        // No path was resolved, so there is nothing to compare.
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

        // Only Conclusive and Conditional strengths are accepted, and only classifications where the native id matched.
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
