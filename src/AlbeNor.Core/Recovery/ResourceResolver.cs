using AlbeNor.Core.Abstractions;
using AlbeNor.Core.Domain;
using AlbeNor.Core.Identity;

namespace AlbeNor.Core.Recovery;

/// <summary>
/// Identity-confirmed resource resolution.
/// Go straight to where the file is. If that is verified, done. Otherwise, go look
/// elsewhere, and only when the identity is confirmed there. Nothing else counts.
/// </summary>
public sealed class ResourceResolver(
    IFileIdentityAcquisitionService acquire,
    IFileContinuityRecovery recovery,
    IVolumeCatalog volumes,
    IPathKindProbe kinds) : IResourceResolver
{
    /// <summary>
    /// Order matters: URLs skip all checks, then volume reachability, then the recycle bin, and
    /// only then the file itself, so an offline drive is never reported as missing.
    /// </summary>
    public ResolutionResult Resolve(TrackedLocation tracked)
    {
        if (tracked.Kind == ResourceKind.Url)
        {
            // A URL is not a file.
            return new ResolutionResult(ResolutionKind.Verified);
        }

        var stored = tracked.Snapshot;
        // A recorded volume identity is checked by mount state; without one, reachability of the
        // path's root decides instead.
        if (stored?.Identity.VolumeIdentity.TryGetValue(out var volumeId) == true)
        {
            if (!volumes.IsMounted(volumeId))
            {
                return new ResolutionResult(ResolutionKind.Unavailable, Reason: StateReasons.DriveOffline);
            }
        }
        else if (!volumes.IsRootReachable(tracked.Path))
        {
            // A path starting with two backslashes is a network share, so an unreachable one
            // reports "network" rather than an offline drive.
            var offline = tracked.Path.StartsWith(@"\\", StringComparison.Ordinal) ? StateReasons.Network : StateReasons.DriveOffline;
            return new ResolutionResult(ResolutionKind.Unavailable, Reason: offline);
        }

        // In the recycle bin counts as not found, unless the identity is confirmed elsewhere.
        if (SystemTrash.IsInTrash(tracked.Path))
        {
            // A recycle-bin path is never verified in place; only a confirmed identity elsewhere
            // can rescue it.
            return TryFollow(stored) ?? new ResolutionResult(ResolutionKind.NeedsFind, Reason: StateReasons.NotFound);
        }

        var obs = acquire.Acquire(tracked.Path);
        // Existence that is not present as evidence (unavailable, unsupported, failed) goes to
        // ResolveMissing, which reports it as unavailable rather than missing.
        if (obs.Acquisition.Existence.TryGetValue(out var state) && state == FileExistenceState.Exists)
        {
            return ResolveExisting(tracked, stored, obs);
        }

        return ResolveMissing(stored, obs);
    }

    private ResolutionResult ResolveExisting(
        TrackedLocation tracked, FileIdentitySnapshot? stored, FileIdentitySnapshot obs)
    {
        var wantFolder = tracked.Kind == ResourceKind.Folder ? PathKind.Directory : PathKind.File;
        var actualKind = kinds.GetKind(tracked.Path);
        // A folder replaced by a file, or the reverse, is treated as a different item even if
        // identity evidence would match.
        if (actualKind != wantFolder)
        {
            return TryFollow(stored) ?? new ResolutionResult(ResolutionKind.NeedsFind, Reason: StateReasons.KindChanged);
        }

        // With no stored snapshot there is nothing to compare, so an existing item of the right
        // kind is accepted.
        if (stored is null)
        {
            return new ResolutionResult(ResolutionKind.Verified, NewSnapshot: obs);
        }

        var policy = FileIdentityPolicyEvaluator.Evaluate(stored, obs);
        switch (policy.Classification)
        {
            case FileIdentityPolicyClassification.StrongContinuity:
                return new ResolutionResult(ResolutionKind.Verified, NewSnapshot: obs);

            case FileIdentityPolicyClassification.PathOnlyContinuity:
                // The native ID is not recorded, so there is nothing to contradict: this is the same file.
                return stored.Identity.NativeFileId.IsPresent
                    ? new ResolutionResult(ResolutionKind.Changed, Reason: StateReasons.IdChanged)
                    : new ResolutionResult(ResolutionKind.Verified, NewSnapshot: obs);

            case FileIdentityPolicyClassification.ConditionalAtomicSaveContinuity:
            case FileIdentityPolicyClassification.UnresolvedPathReplacementConflict:
                // The path now holds a different file (an atomic save, or replaced),
                // so look where the old one went.
                var recovered = TryFollow(stored);
                if (recovered is not null)
                {
                    return recovered;
                }
                // Trust the original path when asked to. Otherwise it really is a changed file.
                return tracked.TrustPath
                    ? new ResolutionResult(ResolutionKind.Adopted, NewSnapshot: obs)
                    : new ResolutionResult(ResolutionKind.Changed, Reason: StateReasons.IdChanged);

            case FileIdentityPolicyClassification.ConflictingStrongEvidence:
                // Another volume may still hold the original: look there.
                return TryFollow(stored) ?? new ResolutionResult(ResolutionKind.NeedsFind, Reason: StateReasons.VolumeConflict);

            case FileIdentityPolicyClassification.EvidenceUnavailable:
            case FileIdentityPolicyClassification.EvidenceUnsupported:
            case FileIdentityPolicyClassification.EvidenceAcquisitionFailed:
                // All three evidence failures are reported as "access_denied", whatever the actual
                // cause.
                return new ResolutionResult(ResolutionKind.Unavailable, Reason: StateReasons.AccessDenied);

            // Unlisted classifications fall back to following the old identity, else a changed
            // file.
            default:
                return TryFollow(stored) ?? new ResolutionResult(ResolutionKind.Changed, Reason: StateReasons.IdChanged);
        }
    }

    private ResolutionResult ResolveMissing(FileIdentitySnapshot? stored, FileIdentitySnapshot obs)
    {
        if (obs.Acquisition.Existence.State != FileEvidenceState.Present)
        {
            // Native error 5 maps to "access_denied"; every other error code is reported as
            // "network".
            var detail = obs.Acquisition.Existence.NativeErrorCode == 5 ? StateReasons.AccessDenied : StateReasons.Network;
            return new ResolutionResult(ResolutionKind.Unavailable, Reason: detail);
        }

        var followed = TryFollow(stored);
        if (followed is not null)
        {
            return followed;
        }

        // Nothing the identity check can confirm, and the location is not reachable: offline, not gone.
        if ((stored is null || !stored.Identity.NativeFileId.IsPresent) &&
            obs.Acquisition.Capabilities.LocationReachability == FileCapabilityState.Unavailable)
        {
            return new ResolutionResult(ResolutionKind.Unavailable, Reason: StateReasons.DriveOffline);
        }

        return new ResolutionResult(ResolutionKind.NeedsFind, Reason: StateReasons.NotFound);
    }

    /// <summary>
    /// The confirmed new location, and only one that still has the same identity and is
    /// not in the recycle bin.
    /// </summary>
    private ResolutionResult? TryFollow(FileIdentitySnapshot? stored)
    {
        // Following needs the stored native ID; path-only snapshots can never be followed.
        if (stored is null || !stored.Identity.NativeFileId.IsPresent)
        {
            return null;
        }

        var recovered = recovery.TryRecover(stored);
        if (recovered is null || !recovered.Identity.NormalizedPath.TryGetValue(out var found))
        {
            return null;
        }

        // A recovered path in the recycle bin counts as gone, so it is never returned as Followed.
        return SystemTrash.IsInTrash(found)
            ? null
            : new ResolutionResult(ResolutionKind.Followed, found, recovered);
    }
}

/// <summary>
/// Recognizes paths inside a recycle bin, without asking the shell.
/// </summary>
public static class SystemTrash
{
    private const string RecycleBin = "$Recycle.Bin";

    public static bool IsInTrash(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return false;
        }

        var collapsed = path;
        // "\\?\UNC\server\share" becomes "\\server\share"; 8 is the prefix length.
        if (collapsed.StartsWith(@"\\?\UNC\", StringComparison.OrdinalIgnoreCase))
        {
            collapsed = @"\\" + collapsed[8..];
        }
        else if (collapsed.StartsWith(@"\\?\", StringComparison.Ordinal) ||
                 collapsed.StartsWith(@"\\.\", StringComparison.Ordinal))
        {
            // Drops the 4-character "\\?\" or "\\.\" prefix, so "\\?\C:\$Recycle.Bin" becomes
            // "C:\$Recycle.Bin".
            collapsed = collapsed[4..];
        }

        var segments = collapsed.Split(['\\', '/'], StringSplitOptions.RemoveEmptyEntries);
        for (var i = 0; i < segments.Length; i++)
        {
            if (!string.Equals(segments[i], RecycleBin, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // At root means first segment, after a drive letter such as "C:", or after a
            // "Volume{...}" segment.
            var atRoot = i == 0 || (i == 1 && segments[0].EndsWith(':')) ||
                         (i == 1 && collapsed.StartsWith("Volume{", StringComparison.OrdinalIgnoreCase));
            // A segment starting "S-1-" after the bin name counts even when the bin is not at the
            // root.
            var ownBin = i + 1 < segments.Length &&
                         segments[i + 1].StartsWith("S-1-", StringComparison.OrdinalIgnoreCase);
            if (atRoot || ownBin)
            {
                return true;
            }
        }

        return false;
    }
}
