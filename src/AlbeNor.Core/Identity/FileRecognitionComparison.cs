/*
 * Holds the comparison result for the file name, size and last write time.
 */
namespace AlbeNor.Core.Identity;

public sealed record FileRecognitionComparison(
    FileEvidenceComparisonState FileName,
    FileEvidenceComparisonState SizeBytes,
    FileEvidenceComparisonState LastWriteTimeUtc)
{
    /// <summary>
    /// True when at least one of the three results is anything other than Unavailable.
    /// </summary>
    public bool HasComparableEvidence =>
        FileName != FileEvidenceComparisonState.Unavailable ||
        SizeBytes != FileEvidenceComparisonState.Unavailable ||
        LastWriteTimeUtc != FileEvidenceComparisonState.Unavailable;
}
