namespace AlbeNor.Core.Identity;

public enum FileIdentityCandidateSetClassification
{
    /// <summary>
    /// Only a unique justified candidate can be taken without the user choosing between several.
    /// </summary>
    NoJustifiedCandidate,
    UniqueJustifiedCandidate,
    MultipleEquallyJustifiedCandidates,
    ConflictingCandidateSet
}
