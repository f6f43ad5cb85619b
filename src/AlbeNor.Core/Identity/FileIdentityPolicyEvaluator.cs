/*
 * Decides whether a stored file identity snapshot and a freshly observed one describe the same
 * file, and how much automatic action that verdict allows. Evaluate compares the two snapshots
 * through FileIdentityEvidenceComparer, using a path comparer that ignores case and slash style.
 * It also builds lists of supporting, conflicting, recognition and availability facts. It then
 * walks an ordered chain of checks and returns at the first one that holds: acquisition failures
 * come before missing locations, those come before conflicts, and conflicts come before continuity
 * verdicts, so reordering the checks changes results. Volume identity and volume serial number are
 * folded into one VolumeFacts value that several branches consult.
 */
namespace AlbeNor.Core.Identity;

/// <summary>
/// Holds no state; every helper takes the snapshots or the comparison as arguments.
/// </summary>
public static class FileIdentityPolicyEvaluator
{
    /// <summary>
    /// A null argument for either snapshot throws ArgumentNullException. Otherwise the method
    /// returns a result from whichever branch condition below holds first.
    /// </summary>
    public static FileIdentityPolicyResult Evaluate(FileIdentitySnapshot stored, FileIdentitySnapshot observed)
    {
        ArgumentNullException.ThrowIfNull(stored);
        ArgumentNullException.ThrowIfNull(observed);

        // The comparison and the fact lists are computed before any early return, so even failure
        // verdicts carry the full comparison and every fact.
        var comparison = FileIdentityEvidenceComparer.Compare(stored, observed, NormalizedPathComparer.Instance);
        var evidenceFacts = EvidenceFacts.Create(stored, observed, comparison);

        // A Failed state on any locator evidence field, on existence, or on one of four
        // capabilities, on either side, refuses resolution even when every other field matches.
        if (HasCriticalAcquisitionFailure(stored) || HasCriticalAcquisitionFailure(observed))
        {
            return Result(
                FileIdentityPolicyClassification.EvidenceAcquisitionFailed,
                FileIdentityEvidenceStrength.Unavailable,
                FileIdentityPolicyGuidance.RefuseAutomaticResolution,
                comparison,
                evidenceFacts);
        }

        // This runs after the failure check, so a missing file that also has a Failed field is
        // reported as an acquisition failure, not as unavailable.
        if (IsMissingOrUnreachable(stored) || IsMissingOrUnreachable(observed))
        {
            return Result(
                FileIdentityPolicyClassification.EvidenceUnavailable,
                FileIdentityEvidenceStrength.Unavailable,
                FileIdentityPolicyGuidance.RetryWhenLocationIsAvailable,
                comparison,
                evidenceFacts);
        }

        // A comparison state that is neither Match nor Different, such as Unavailable, leaves both
        // flags false and falls through to the later branches.
        var pathMatch = comparison.NormalizedPath == FileEvidenceComparisonState.Match;
        var pathDiffers = comparison.NormalizedPath == FileEvidenceComparisonState.Different;

        var nativeMatch = comparison.NativeFileId == FileEvidenceComparisonState.Match;
        var nativeDiffers = comparison.NativeFileId == FileEvidenceComparisonState.Different;

        var volume = GetVolumeFacts(comparison);

        // && binds tighter than ||, so there are three conflict cases. The first is the two volume
        // signals disagreeing with each other. The second is path or native id matching while a
        // volume signal differs. The third is both locators matching while the comparer flags
        // conflicting identity evidence.
        if (volume.Conflicting || (pathMatch || nativeMatch) && volume.Different || pathMatch && nativeMatch && comparison.HasConflictingIdentityEvidence)
        {
            return Result(
                FileIdentityPolicyClassification.ConflictingStrongEvidence,
                FileIdentityEvidenceStrength.Conflicting,
                FileIdentityPolicyGuidance.RefuseAutomaticResolution,
                comparison,
                evidenceFacts);
        }

        // Reaching here with both locators matching means no volume signal differs, because that
        // case returned above.
        if (pathMatch && nativeMatch)
        {
            return Result(
                FileIdentityPolicyClassification.StrongContinuity,
                FileIdentityEvidenceStrength.Conclusive,
                FileIdentityPolicyGuidance.AutomaticActivationPermitted,
                comparison,
                evidenceFacts);
        }

        // A path that still matches a new native id is accepted only conditionally, and only when
        // NativeReplacementIsPlausible holds. Otherwise it is a conflict that refuses resolution.
        if (pathMatch && nativeDiffers)
        {
            if (NativeReplacementIsPlausible(stored, observed, volume))
            {
                return Result(
                    FileIdentityPolicyClassification.ConditionalAtomicSaveContinuity,
                    FileIdentityEvidenceStrength.Conditional,
                    FileIdentityPolicyGuidance.UserConfirmationRequired,
                    comparison,
                    evidenceFacts);
            }

            return Result(
                FileIdentityPolicyClassification.UnresolvedPathReplacementConflict,
                FileIdentityEvidenceStrength.Conflicting,
                FileIdentityPolicyGuidance.RefuseAutomaticResolution,
                comparison,
                evidenceFacts);
        }

        // A volume difference with a matching native id already returned as a conflict. So
        // volume.Match being false here means neither volume signal is comparable, which drops the
        // verdict to Weak and asks for relinking.
        if (nativeMatch && pathDiffers)
        {
            return Result(
                FileIdentityPolicyClassification.NativeIdentityContinuityWithPathChange,
                volume.Match ? FileIdentityEvidenceStrength.Conditional : FileIdentityEvidenceStrength.Weak,
                volume.Match ? FileIdentityPolicyGuidance.UserConfirmationRequired : FileIdentityPolicyGuidance.LocateOrRelinkRequired,
                comparison,
                evidenceFacts);
        }

        // With both locators differing, no earlier branch has excluded a volume difference. A
        // matching volume is therefore conclusive proof of a different file, while a differing or
        // unknown volume is reported as a conflict.
        if (pathDiffers && nativeDiffers)
        {
            if (volume.Match)
            {
                return Result(
                    FileIdentityPolicyClassification.DifferentFile,
                    FileIdentityEvidenceStrength.Conclusive,
                    FileIdentityPolicyGuidance.RefuseAutomaticResolution,
                    comparison,
                    evidenceFacts);
            }

            return Result(
                FileIdentityPolicyClassification.ConflictingStrongEvidence,
                FileIdentityEvidenceStrength.Conflicting,
                FileIdentityPolicyGuidance.LocateOrRelinkRequired,
                comparison,
                evidenceFacts);
        }

        // The native id here is neither Match nor Different, for example Unavailable, so the path
        // alone supports continuity and needs user confirmation.
        if (pathMatch)
        {
            return Result(
                FileIdentityPolicyClassification.PathOnlyContinuity,
                FileIdentityEvidenceStrength.Conditional,
                FileIdentityPolicyGuidance.UserConfirmationRequired,
                comparison,
                evidenceFacts);
        }

        // As in the path-change branch, volume.Match false here can only mean the volume signals
        // were not comparable.
        if (nativeMatch)
        {
            return Result(
                FileIdentityPolicyClassification.NativeIdentityOnlyContinuity,
                volume.Match ? FileIdentityEvidenceStrength.Conditional : FileIdentityEvidenceStrength.Weak,
                volume.Match ? FileIdentityPolicyGuidance.UserConfirmationRequired : FileIdentityPolicyGuidance.LocateOrRelinkRequired,
                comparison,
                evidenceFacts);
        }

        // All four locator comparisons must be Unavailable. One Match or Different on any of them
        // makes the two checks below skip.
        var locatorsUnavailable = comparison.NormalizedPath == FileEvidenceComparisonState.Unavailable &&
            comparison.NativeFileId == FileEvidenceComparisonState.Unavailable &&
            comparison.VolumeIdentity == FileEvidenceComparisonState.Unavailable &&
            comparison.NativeVolumeSerialNumber == FileEvidenceComparisonState.Unavailable;

        // Unsupported is checked before the recognition-only and Unavailable checks, so one
        // Unsupported locator state or capability decides the verdict even if another field is
        // merely Unavailable.
        if (locatorsUnavailable && HasUnsupportedLocatorEvidence(stored, observed))
        {
            return Result(
                FileIdentityPolicyClassification.EvidenceUnsupported,
                FileIdentityEvidenceStrength.Unavailable,
                FileIdentityPolicyGuidance.LocateOrRelinkRequired,
                comparison,
                evidenceFacts);
        }

        // Only file name, size or write time could be compared. That can identify a candidate, but
        // it is not enough to resolve identity, so automatic resolution is refused.
        if (comparison.OnlyRecognitionMetadataAvailable)
        {
            return Result(
                FileIdentityPolicyClassification.InsufficientIdentityEvidence,
                FileIdentityEvidenceStrength.Weak,
                FileIdentityPolicyGuidance.RefuseAutomaticResolution,
                comparison,
                evidenceFacts);
        }

        // A locator evidence state of Unavailable on either side means the values may be
        // obtainable later, so the verdict is a retry and not a relink.
        if (locatorsUnavailable && HasUnavailableLocatorEvidence(stored, observed))
        {
            return Result(
                FileIdentityPolicyClassification.EvidenceUnavailable,
                FileIdentityEvidenceStrength.Unavailable,
                FileIdentityPolicyGuidance.RetryWhenLocationIsAvailable,
                comparison,
                evidenceFacts);
        }

        // Everything else lands here, for instance a Different path with an Unavailable native id,
        // unless the comparer reports only recognition metadata.
        return Result(
            FileIdentityPolicyClassification.InsufficientIdentityEvidence,
            FileIdentityEvidenceStrength.Weak,
            FileIdentityPolicyGuidance.LocateOrRelinkRequired,
            comparison,
            evidenceFacts);
    }

    /// <summary>
    /// Unpacks the four fact lists into the result, so every branch reports the same evidence and
    /// differs only in classification, strength and guidance.
    /// </summary>
    private static FileIdentityPolicyResult Result(
        FileIdentityPolicyClassification classification,
        FileIdentityEvidenceStrength strength,
        FileIdentityPolicyGuidance guidance,
        FileIdentityEvidenceComparison comparison,
        EvidenceFacts facts)
        => new(
            classification,
            strength,
            guidance,
            comparison,
            facts.Supporting,
            facts.Conflicting,
            facts.Recognition,
            facts.Availability);

    /// <summary>
    /// Both files must exist, and both sides must report the native id and location reachability
    /// capabilities as Available. Unknown existence or any other capability state makes the
    /// replacement implausible.
    /// </summary>
    private static bool NativeReplacementIsPlausible(
        FileIdentitySnapshot stored,
        FileIdentitySnapshot observed,
        VolumeFacts volume)
        => !volume.Different &&
            Exists(stored) &&
            Exists(observed) &&
            stored.Acquisition.Capabilities.NativeFileIdentity == FileCapabilityState.Available &&
            observed.Acquisition.Capabilities.NativeFileIdentity == FileCapabilityState.Available &&
            stored.Acquisition.Capabilities.LocationReachability == FileCapabilityState.Available &&
            observed.Acquisition.Capabilities.LocationReachability == FileCapabilityState.Available;

    /// <summary>
    /// An existence field with no value counts as not existing, so an unread existence never
    /// satisfies NativeReplacementIsPlausible.
    /// </summary>
    private static bool Exists(FileIdentitySnapshot snapshot)
        => snapshot.Acquisition.Existence.TryGetValue(out var existence) &&
            existence == FileExistenceState.Exists;

    /// <summary>
    /// The Metadata capability and the recognition fields are not checked here, so a failure there
    /// does not stop evaluation.
    /// </summary>
    private static bool HasCriticalAcquisitionFailure(FileIdentitySnapshot snapshot)
        => snapshot.Identity.NormalizedPath.State == FileEvidenceState.Failed ||
            snapshot.Identity.VolumeIdentity.State == FileEvidenceState.Failed ||
            snapshot.Identity.NativeVolumeSerialNumber.State == FileEvidenceState.Failed ||
            snapshot.Identity.NativeFileId.State == FileEvidenceState.Failed ||
            snapshot.Acquisition.Existence.State == FileEvidenceState.Failed ||
            snapshot.Acquisition.Capabilities.PathEvidence == FileCapabilityState.Failed ||
            snapshot.Acquisition.Capabilities.NativeFileIdentity == FileCapabilityState.Failed ||
            snapshot.Acquisition.Capabilities.VolumeIdentity == FileCapabilityState.Failed ||
            snapshot.Acquisition.Capabilities.LocationReachability == FileCapabilityState.Failed;

    /// <summary>
    /// An existence field with no value does not count as missing; only reachability can then
    /// trigger this check.
    /// </summary>
    private static bool IsMissingOrUnreachable(FileIdentitySnapshot snapshot)
    {
        var missingExistence = snapshot.Acquisition.Existence.TryGetValue(out var existence) &&
            existence == FileExistenceState.Missing;

        // Only Unavailable or Unknown reachability counts here. A Failed reachability is caught
        // earlier by HasCriticalAcquisitionFailure.
        return missingExistence || snapshot.Acquisition.Capabilities.LocationReachability is FileCapabilityState.Unavailable or FileCapabilityState.Unknown;
    }

    /// <summary>
    /// Checks the four locator evidence states and three locator capabilities on both sides.
    /// Location reachability and metadata capabilities are not part of this test.
    /// </summary>
    private static bool HasUnsupportedLocatorEvidence(FileIdentitySnapshot left, FileIdentitySnapshot right)
        => LocatorEvidence(left).Concat(LocatorEvidence(right)).Any(state => state == FileEvidenceState.Unsupported) ||
            LocatorCapabilities(left).Concat(LocatorCapabilities(right)).Any(state => state == FileCapabilityState.Unsupported);

    /// <summary>
    /// Unlike the Unsupported test, only evidence states are read here; capabilities do not count.
    /// </summary>
    private static bool HasUnavailableLocatorEvidence(FileIdentitySnapshot left, FileIdentitySnapshot right)
        => LocatorEvidence(left).Concat(LocatorEvidence(right)).Any(state => state == FileEvidenceState.Unavailable);

    /// <summary>
    /// A lazy iterator that re-reads each property on every enumeration. The order is the same as
    /// in the fact lists: path, volume identity, serial number, native id.
    /// </summary>
    private static IEnumerable<FileEvidenceState> LocatorEvidence(FileIdentitySnapshot snapshot)
    {
        yield return snapshot.Identity.NormalizedPath.State;
        yield return snapshot.Identity.VolumeIdentity.State;
        yield return snapshot.Identity.NativeVolumeSerialNumber.State;
        yield return snapshot.Identity.NativeFileId.State;
    }

    /// <summary>
    /// Location reachability is left out, so an Unsupported reachability never makes the evidence
    /// count as unsupported.
    /// </summary>
    private static IEnumerable<FileCapabilityState> LocatorCapabilities(FileIdentitySnapshot snapshot)
    {
        yield return snapshot.Acquisition.Capabilities.PathEvidence;
        yield return snapshot.Acquisition.Capabilities.NativeFileIdentity;
        yield return snapshot.Acquisition.Capabilities.VolumeIdentity;
    }

    /// <summary>
    /// Merges the two volume signals. For example, VolumeIdentity Match with
    /// NativeVolumeSerialNumber Different gives Match, Different and Conflicting all true. Two
    /// Unavailable signals give all three false.
    /// </summary>
    private static VolumeFacts GetVolumeFacts(FileIdentityEvidenceComparison comparison)
    {
        var states = new[] { comparison.VolumeIdentity, comparison.NativeVolumeSerialNumber };
        var match = states.Contains(FileEvidenceComparisonState.Match);
        var different = states.Contains(FileEvidenceComparisonState.Different);

        return new VolumeFacts(match, different, match && different);
    }

    /// <summary>
    /// Match and Different can both be true, and Conflicting is exactly that case.
    /// </summary>
    private readonly record struct VolumeFacts(bool Match, bool Different, bool Conflicting);

    /// <summary>
    /// Explains a verdict to callers. Evaluate's branches read the comparison, never these lists,
    /// so changing what is listed does not change classification.
    /// </summary>
    private sealed record EvidenceFacts(
        IReadOnlyList<FileIdentityPolicyEvidenceFact> Supporting,
        IReadOnlyList<FileIdentityPolicyEvidenceFact> Conflicting,
        IReadOnlyList<FileIdentityPolicyEvidenceFact> Recognition,
        IReadOnlyList<FileIdentityPolicyEvidenceFact> Availability)
    {
        /// <summary>
        /// Supporting and conflicting entries follow the order path, volume identity, serial
        /// number, native id. Availability lists existence, then five capabilities, then a
        /// per-field entry for each locator not Present on both sides.
        /// </summary>
        public static EvidenceFacts Create(
            FileIdentitySnapshot left,
            FileIdentitySnapshot right,
            FileIdentityEvidenceComparison comparison)
        {
            var supporting = new List<FileIdentityPolicyEvidenceFact>();
            var conflicting = new List<FileIdentityPolicyEvidenceFact>();
            var recognition = new List<FileIdentityPolicyEvidenceFact>();
            var availability = new List<FileIdentityPolicyEvidenceFact>();

            AddComparison(
                supporting,
                conflicting,
                FileIdentityPolicyEvidenceField.NormalizedPath,
                comparison.NormalizedPath,
                left.Identity.NormalizedPath.State,
                right.Identity.NormalizedPath.State);
            AddComparison(
                supporting,
                conflicting,
                FileIdentityPolicyEvidenceField.VolumeIdentity,
                comparison.VolumeIdentity,
                left.Identity.VolumeIdentity.State,
                right.Identity.VolumeIdentity.State);
            AddComparison(
                supporting,
                conflicting,
                FileIdentityPolicyEvidenceField.NativeVolumeSerialNumber,
                comparison.NativeVolumeSerialNumber,
                left.Identity.NativeVolumeSerialNumber.State,
                right.Identity.NativeVolumeSerialNumber.State);
            AddComparison(
                supporting,
                conflicting,
                FileIdentityPolicyEvidenceField.NativeFileId,
                comparison.NativeFileId,
                left.Identity.NativeFileId.State,
                right.Identity.NativeFileId.State);

            AddRecognition(recognition, FileIdentityPolicyEvidenceField.FileName, comparison.Recognition.FileName, left.Recognition.FileName.State, right.Recognition.FileName.State);
            AddRecognition(recognition, FileIdentityPolicyEvidenceField.SizeBytes, comparison.Recognition.SizeBytes, left.Recognition.SizeBytes.State, right.Recognition.SizeBytes.State);
            AddRecognition(recognition, FileIdentityPolicyEvidenceField.LastWriteTimeUtc, comparison.Recognition.LastWriteTimeUtc, left.Recognition.LastWriteTimeUtc.State, right.Recognition.LastWriteTimeUtc.State);

            // Existence is always reported, even when both files exist, with a text such as
            // "Existence is Exists / Missing."
            AddAvailability(
                availability,
                FileIdentityPolicyEvidenceField.Existence,
                left.Acquisition.Existence.State,
                right.Acquisition.Existence.State,
                $"Existence is {DescribeExistence(left)} / {DescribeExistence(right)}.");
            // Capabilities are always added, one entry per capability. Their states appear only in
            // the text, because the fact's state fields take FileEvidenceState.
            AddCapability(availability, FileIdentityPolicyEvidenceField.PathCapability, left.Acquisition.Capabilities.PathEvidence, right.Acquisition.Capabilities.PathEvidence);
            AddCapability(availability, FileIdentityPolicyEvidenceField.NativeIdentityCapability, left.Acquisition.Capabilities.NativeFileIdentity, right.Acquisition.Capabilities.NativeFileIdentity);
            AddCapability(availability, FileIdentityPolicyEvidenceField.VolumeIdentityCapability, left.Acquisition.Capabilities.VolumeIdentity, right.Acquisition.Capabilities.VolumeIdentity);
            AddCapability(availability, FileIdentityPolicyEvidenceField.MetadataCapability, left.Acquisition.Capabilities.Metadata, right.Acquisition.Capabilities.Metadata);
            AddCapability(availability, FileIdentityPolicyEvidenceField.LocationReachability, left.Acquisition.Capabilities.LocationReachability, right.Acquisition.Capabilities.LocationReachability);
            // A locator may appear both here and in the supporting or conflicting list, since
            // these entries depend on evidence state and not on the comparison.
            AddUnavailableEvidence(availability, left, right);

            return new EvidenceFacts(supporting, conflicting, recognition, availability);
        }

        /// <summary>
        /// Unavailable comparisons are skipped. Match goes to supporting; every other state,
        /// including Different, goes to conflicting and is described as differing.
        /// </summary>
        private static void AddComparison(
            List<FileIdentityPolicyEvidenceFact> supporting,
            List<FileIdentityPolicyEvidenceFact> conflicting,
            FileIdentityPolicyEvidenceField field,
            FileEvidenceComparisonState comparison,
            FileEvidenceState leftState,
            FileEvidenceState rightState)
        {
            if (comparison == FileEvidenceComparisonState.Unavailable)
            {
                return;
            }

            // For example, a matching path yields a supporting fact with the text "NormalizedPath
            // values match."
            var match = comparison == FileEvidenceComparisonState.Match;
            (match ? supporting : conflicting).Add(new FileIdentityPolicyEvidenceFact(
                field,
                match ? FileIdentityPolicyEvidenceRole.Supporting : FileIdentityPolicyEvidenceRole.Conflicting,
                comparison,
                leftState,
                rightState,
                $"{field} values {(match ? "match" : "differ")}."));
        }

        /// <summary>
        /// Recognition fields always get the RecognitionOnly role, whether they match or differ;
        /// only Unavailable comparisons are left out.
        /// </summary>
        private static void AddRecognition(
            List<FileIdentityPolicyEvidenceFact> recognition,
            FileIdentityPolicyEvidenceField field,
            FileEvidenceComparisonState comparison,
            FileEvidenceState leftState,
            FileEvidenceState rightState)
        {
            if (comparison == FileEvidenceComparisonState.Unavailable)
            {
                return;
            }

            recognition.Add(new FileIdentityPolicyEvidenceFact(
                field,
                FileIdentityPolicyEvidenceRole.RecognitionOnly,
                comparison,
                leftState,
                rightState,
                $"Recognition-only {field} values {(comparison == FileEvidenceComparisonState.Match ? "match" : "differ")}."));
        }

        /// <summary>
        /// No comparison state is attached, because existence describes one side at a time and is
        /// not compared.
        /// </summary>
        private static void AddAvailability(
            List<FileIdentityPolicyEvidenceFact> availability,
            FileIdentityPolicyEvidenceField field,
            FileEvidenceState leftState,
            FileEvidenceState rightState,
            string description)
            => availability.Add(new FileIdentityPolicyEvidenceFact(field, FileIdentityPolicyEvidenceRole.Availability, null, leftState, rightState, description));

        /// <summary>
        /// The null comparison and null states mark the entry as capability-only.
        /// </summary>
        private static void AddCapability(
            List<FileIdentityPolicyEvidenceFact> availability,
            FileIdentityPolicyEvidenceField field,
            FileCapabilityState left,
            FileCapabilityState right)
            => availability.Add(new FileIdentityPolicyEvidenceFact(
                field,
                FileIdentityPolicyEvidenceRole.Availability,
                null,
                null,
                null,
                $"Capability is {left} / {right}."));

        /// <summary>
        /// Reports the same four locator fields, in the same order, as the comparison facts.
        /// </summary>
        private static void AddUnavailableEvidence(
            List<FileIdentityPolicyEvidenceFact> availability,
            FileIdentitySnapshot left,
            FileIdentitySnapshot right)
        {
            AddEvidenceState(availability, FileIdentityPolicyEvidenceField.NormalizedPath, left.Identity.NormalizedPath.State, right.Identity.NormalizedPath.State);
            AddEvidenceState(availability, FileIdentityPolicyEvidenceField.VolumeIdentity, left.Identity.VolumeIdentity.State, right.Identity.VolumeIdentity.State);
            AddEvidenceState(availability, FileIdentityPolicyEvidenceField.NativeVolumeSerialNumber, left.Identity.NativeVolumeSerialNumber.State, right.Identity.NativeVolumeSerialNumber.State);
            AddEvidenceState(availability, FileIdentityPolicyEvidenceField.NativeFileId, left.Identity.NativeFileId.State, right.Identity.NativeFileId.State);
        }

        private static void AddEvidenceState(List<FileIdentityPolicyEvidenceFact> availability, FileIdentityPolicyEvidenceField field, FileEvidenceState left, FileEvidenceState right)
        {
            // A field is reported only when at least one side is not Present. This includes
            // Failed, Unsupported and any other state.
            if (left == FileEvidenceState.Present && right == FileEvidenceState.Present)
            {
                return;
            }

            availability.Add(new FileIdentityPolicyEvidenceFact(
                field,
                FileIdentityPolicyEvidenceRole.Availability,
                FileEvidenceComparisonState.Unavailable,
                left,
                right,
                $"{field} evidence is {left} / {right}."));
        }

        /// <summary>
        /// Shows the existence value when one exists; otherwise the evidence state name appears in
        /// its place in the description.
        /// </summary>
        private static string DescribeExistence(FileIdentitySnapshot snapshot)
            => snapshot.Acquisition.Existence.TryGetValue(out var existence) ? existence.ToString() : snapshot.Acquisition.Existence.State.ToString();
    }

    /// <summary>
    /// Two paths are equal if they differ only in letter case, in '/' versus '\', or in trailing
    /// backslashes.
    /// </summary>
    private sealed class NormalizedPathComparer : IEqualityComparer<string>
    {
        public static NormalizedPathComparer Instance { get; } = new();

        public bool Equals(string? left, string? right)
            => StringComparer.OrdinalIgnoreCase.Equals(Canonicalize(left), Canonicalize(right));

        /// <summary>
        /// Consistent with Equals, because both canonicalize first and then use the same
        /// case-insensitive comparer.
        /// </summary>
        public int GetHashCode(string value)
            => StringComparer.OrdinalIgnoreCase.GetHashCode(Canonicalize(value)!);

        /// <summary>
        /// For example, "C:/Data/" becomes "C:\Data\" and then "C:\Data". A value of three
        /// characters or fewer, such as "C:\", keeps its trailing backslash. Null stays null, and
        /// two nulls compare equal under OrdinalIgnoreCase.
        /// </summary>
        private static string? Canonicalize(string? path)
        {
            var value = path?.Replace('/', '\\');
            if (value is null || value.Length <= 3)
            {
                return value;
            }

            return value.TrimEnd('\\');
        }
    }
}
