/*
 * Classifies a set of stored file-identity snapshots against one current observation. Each
 * snapshot goes through FileIdentityPolicyEvaluator, and only those whose policy classification is
 * a continuity outcome are kept. The strongest evidence level among the kept ones is then chosen.
 * The result reports no candidate, a conflicting set, a tie at the strongest level, or one
 * selected candidate with its policy result. Strength is ranked by an explicit table rather than
 * enum order, and the winning strength is mapped back from that rank.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AlbeNor.Core.Identity;

/// <summary>
/// Stable, factual outcome categories for a stored candidate set against one current observation.
/// This remains distinct from later identity repair and resolution workflows.
/// </summary>
public enum FileIdentityCandidateSetClassification
{
    NoJustifiedCandidate,
    UniqueJustifiedCandidate,
    MultipleEquallyJustifiedCandidates,
    /// <summary>
    /// Also returned when no candidate is justified but at least one policy result has Conflicting
    /// strength.
    /// </summary>
    ContradictoryJustifiedCandidates,
}

/// <summary>
/// The strongest evidence strength that produced the classification. The enum has no ordering
/// convention; callers that need ranking should use explicit ordinal comparisons.
/// </summary>
public readonly record struct FileIdentityCandidateSetResult(
    FileIdentityCandidateSetClassification Classification,
    FileIdentityEvidenceStrength EvidenceStrength,
    FileIdentityPolicyGuidance Guidance,
    FileIdentitySnapshot? SelectedCandidate,
    FileIdentityPolicyResult? SelectedOutcome,
    int StoredCandidateCount,
    int TiedCandidateCount);

/// <summary>
/// Pure deterministic evaluator for stored identity candidates. It completes before side effects
/// and performs no lookup, filesystem, native or shell calls.
/// </summary>
public static class FileIdentityCandidateEvaluator
{
    /// <summary>
    /// Throws for a null observation, a null sequence or any null element; an empty sequence yields
    /// NoJustifiedCandidate with both counts zero.
    /// </summary>
    public static FileIdentityCandidateSetResult Evaluate(
        FileIdentitySnapshot currentObservation,
        IEnumerable<FileIdentitySnapshot> storedCandidates)
    {
        ArgumentNullException.ThrowIfNull(currentObservation);
        ArgumentNullException.ThrowIfNull(storedCandidates);

        // Materializes the sequence once so it is enumerated a single time and
        // StoredCandidateCount includes every stored candidate, justified or not.
        var candidates = storedCandidates.ToArray();
        if (candidates.Any(candidate => candidate is null))
            throw new ArgumentException("Candidate observations cannot contain null.", nameof(storedCandidates));

        // Each stored candidate is passed as the first argument and the current observation as the
        // second, and the record keeps each policy result beside its snapshot.
        var assessments = candidates
            .Select(candidate => new CandidateAssessment(
                candidate,
                FileIdentityPolicyEvaluator.Evaluate(candidate, currentObservation)))
            .ToArray();

        var justified = assessments
            .Where(assessment => IsJustified(assessment.Policy))
            .ToArray();

        if (justified.Length == 0)
        {
            // Conflicting strength is searched for among all assessments because none is justified
            // here; a conflict takes precedence and refuses automatic resolution.
            var contradictory = assessments.Any(assessment =>
                assessment.Policy.EvidenceStrength == FileIdentityEvidenceStrength.Conflicting);

            return new(
                contradictory
                    ? FileIdentityCandidateSetClassification.ContradictoryJustifiedCandidates
                    : FileIdentityCandidateSetClassification.NoJustifiedCandidate,
                contradictory ? FileIdentityEvidenceStrength.Conflicting : FileIdentityEvidenceStrength.Unavailable,
                contradictory ? FileIdentityPolicyGuidance.RefuseAutomaticResolution : FileIdentityPolicyGuidance.LocateOrRelinkRequired,
                null,
                null,
                candidates.Length,
                0);
        }

        // A lower rank means stronger evidence, so Min finds the strongest; for example, justified
        // results at Strong (1) and Conditional (2) give bestRank 1.
        var bestRank = justified.Min(assessment => StrengthRank(assessment.Policy.EvidenceStrength));
        // Maps the rank back to its enum value; any member of the enum that StrengthRank does not
        // list would throw here.
        var bestStrength = Enum.GetValues<FileIdentityEvidenceStrength>()
            .Single(strength => StrengthRank(strength) == bestRank);
        // Ties are decided by exact strength alone, so two Strong results tie even if their policy
        // classifications differ.
        var tiedBest = justified.Where(assessment => assessment.Policy.EvidenceStrength == bestStrength).ToArray();

        if (tiedBest.Length > 1)
        {
            return new(
                FileIdentityCandidateSetClassification.MultipleEquallyJustifiedCandidates,
                bestStrength,
                FileIdentityPolicyGuidance.CandidateSelectionRequired,
                null,
                null,
                candidates.Length,
                tiedBest.Length);
        }

        // Exactly one assessment remains here, because justified was non-empty and a tie of two or
        // more has already returned.
        var selected = tiedBest.Single();
        return new(
            FileIdentityCandidateSetClassification.UniqueJustifiedCandidate,
            selected.Policy.EvidenceStrength,
            selected.Policy.Guidance,
            selected.Candidate,
            selected.Policy,
            candidates.Length,
            1);
    }

    /// <summary>
    /// Only the continuity classifications count as justified; recognition-only evidence never
    /// yields a candidate.
    /// </summary>
    private static bool IsJustified(FileIdentityPolicyResult result) => result.Classification is
        FileIdentityPolicyClassification.StrongContinuity or
        FileIdentityPolicyClassification.ConditionalAtomicSaveContinuity or
        FileIdentityPolicyClassification.NativeIdentityContinuityWithPathChange or
        FileIdentityPolicyClassification.PathOnlyContinuity or
        FileIdentityPolicyClassification.NativeIdentityOnlyContinuity;

    /// <summary>
    /// Fixed order from strongest (0) to weakest, with Conflicting last; any value not listed
    /// throws.
    /// </summary>
    private static int StrengthRank(FileIdentityEvidenceStrength strength) => strength switch
    {
        FileIdentityEvidenceStrength.Conclusive => 0,
        FileIdentityEvidenceStrength.Strong => 1,
        FileIdentityEvidenceStrength.Conditional => 2,
        FileIdentityEvidenceStrength.Weak => 3,
        FileIdentityEvidenceStrength.Unavailable => 4,
        FileIdentityEvidenceStrength.Conflicting => 5,
        _ => throw new ArgumentOutOfRangeException(nameof(strength), strength, null),
    };

    private sealed record CandidateAssessment(
        FileIdentitySnapshot Candidate,
        FileIdentityPolicyResult Policy);
}
