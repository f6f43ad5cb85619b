/*
 * Compares two file-identity snapshots fact by fact, reporting whether both sides have a value and
 * whether those values match. The locator facts are normalized path, volume identity, native
 * volume serial number and native file id, and recognition facts are compared the same way. From
 * the four locator states it derives summary flags, such as a path match with a changed file id,
 * or some facts matching while others differ. Evidence missing on either side is reported as
 * Unavailable rather than as a mismatch.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AlbeNor.Core.Identity;

/// <summary>
/// Factual comparison of same-source evidence between two immutable file-identity snapshots.
/// This type never ranks candidates or recommends an identity-resolution result.
/// </summary>
public sealed record FileIdentityEvidenceComparison(
    FileEvidenceComparisonState NormalizedPath,
    FileEvidenceComparisonState VolumeIdentity,
    FileEvidenceComparisonState NativeVolumeSerialNumber,
    FileEvidenceComparisonState NativeFileId,
    FileRecognitionComparison Recognition,
    bool PathMatchesWithNativeIdChanged,
    bool NativeIdMatchesWithPathChanged,
    bool HasConflictingIdentityEvidence,
    bool HasUnavailableLocatorEvidence,
    bool OnlyRecognitionMetadataAvailable,
    bool HasMatchingLocatorFact);

/// <summary>
/// Evidence-aware comparer for persisted snapshot DTOs. Equality and hashing remain unavailable;
/// callers must inspect source-aware comparison results.
/// </summary>
public static class FileIdentityEvidenceComparer
{
    public static FileIdentityEvidenceComparison Compare(
        FileIdentitySnapshot left,
        FileIdentitySnapshot right,
        IEqualityComparer<string>? pathComparer = null)
    {
        ArgumentNullException.ThrowIfNull(left);
        ArgumentNullException.ThrowIfNull(right);

        // Paths default to case-insensitive ordinal comparison unless a caller supplies another
        // comparer; volume identity and file name are always compared case-insensitively.
        pathComparer ??= StringComparer.OrdinalIgnoreCase;
        var path = CompareValue(left.Identity.NormalizedPath, right.Identity.NormalizedPath, pathComparer);
        var volume = CompareValue(left.Identity.VolumeIdentity, right.Identity.VolumeIdentity, StringComparer.OrdinalIgnoreCase);
        var serial = CompareValue(left.Identity.NativeVolumeSerialNumber, right.Identity.NativeVolumeSerialNumber, EqualityComparer<ulong>.Default);
        var fileId = CompareValue(left.Identity.NativeFileId, right.Identity.NativeFileId, EqualityComparer<NativeFileId>.Default);

        var recognition = new FileRecognitionComparison(
            CompareValue(left.Recognition.FileName, right.Recognition.FileName, StringComparer.OrdinalIgnoreCase),
            CompareValue(left.Recognition.SizeBytes, right.Recognition.SizeBytes, EqualityComparer<long>.Default),
            CompareValue(left.Recognition.LastWriteTimeUtc, right.Recognition.LastWriteTimeUtc, EqualityComparer<DateTimeOffset>.Default));

        // Only the four locator facts feed these summaries; file name, size and write time never
        // count as a match or a difference here.
        var anyMatch = new[] { path, volume, serial, fileId }.Contains(FileEvidenceComparisonState.Match);
        var anyDifference = new[] { path, volume, serial, fileId }.Contains(FileEvidenceComparisonState.Different);
        var allLocatorUnavailable = new[] { path, volume, serial, fileId }
            .All(item => item == FileEvidenceComparisonState.Unavailable);

        // For example, a path Match with a Different file id sets the path-kept flag and, through
        // anyMatch and anyDifference, the conflicting flag as well. The recognition-only flag is
        // set only when all four locator facts are Unavailable yet recognition reports comparable
        // evidence.
        return new(
            path,
            volume,
            serial,
            fileId,
            recognition,
            path == FileEvidenceComparisonState.Match && fileId == FileEvidenceComparisonState.Different,
            fileId == FileEvidenceComparisonState.Match && path == FileEvidenceComparisonState.Different,
            anyMatch && anyDifference,
            new[] { path, volume, serial, fileId }.Contains(FileEvidenceComparisonState.Unavailable),
            allLocatorUnavailable && recognition.HasComparableEvidence,
            anyMatch);
    }

    private static FileEvidenceComparisonState CompareValue<T>(
        FileEvidence<T> left,
        FileEvidence<T> right,
        IEqualityComparer<T> comparer)
    {
        // Evidence missing on either side yields Unavailable; the right side is not queried when
        // the left has no value.
        if (!left.TryGetValue(out var leftValue) || !right.TryGetValue(out var rightValue))
            return FileEvidenceComparisonState.Unavailable;

        return comparer.Equals(leftValue, rightValue)
            ? FileEvidenceComparisonState.Match
            : FileEvidenceComparisonState.Different;
    }
}
