namespace AlbeNor.Core.Identity;

/// <summary>
/// Windows evidence provider. The lifecycle stores only the immutable snapshot.
/// </summary>
public interface IFileIdentityAcquisitionService
{
    /// <summary>
    /// Reads evidence for a path into a snapshot that is immutable once stored.
    /// </summary>
    FileIdentitySnapshot Acquire(string path);
}

/// <summary>
/// Windows evidence-comparison provider.
/// </summary>
public interface IFileIdentityPathResolver
{
    /// <summary>
    /// Null means the stored identity could not be matched to a current path.
    /// </summary>
    string? ResolveCurrentPath(FileIdentitySnapshot storedIdentity);
}

/// <summary>
/// Windows replacement-continuity proof provider. Null means no continuity
/// could be recovered.
/// </summary>
public interface IFileContinuityRecovery
{
    FileIdentitySnapshot? TryRecover(FileIdentitySnapshot storedEvidence);
}
