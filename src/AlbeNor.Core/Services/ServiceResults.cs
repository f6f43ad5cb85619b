using AlbeNor.Core.Abstractions;
using AlbeNor.Core.Domain;
using AlbeNor.Core.Identity;
using AlbeNor.Core.Recovery;

namespace AlbeNor.Core.Services;

public enum AddPathError
{
    None,
    NotFound,
}

public enum FindFileStatus
{
    /// <summary>
    /// MergedIntoExisting means the chosen item was already saved, so no new entry was made.
    /// </summary>
    Success,
    MergedIntoExisting,
    KindMismatch,
    NotFound
}

public enum UpdateStatus
{
    NotConfigured,
    UpToDate,
    Available,
    Failed
}

/// <summary>Outcome is null when the path could not be added.</summary>
public sealed record AddPathResult(string Path, AddOutcome? Outcome, AddPathError Error);

/// <summary>Invalid when the text is not a web address; nothing was saved then.</summary>
public sealed record AddUrlResult(string Text, AddOutcome? Outcome, bool Invalid);

public sealed record FindFileResult(FindFileStatus Status, Resource? Resource);

/// <summary>The identity columns a resource row keeps for a snapshot.</summary>
public sealed record IdentityFields(string? VolumeId, string? NativeId, int? IdentityVersion, string? IdentityJson)
{
    public static IdentityFields From(FileIdentitySnapshot snapshot, IIdentityCodec codec) => new(
        snapshot.Identity.VolumeIdentity.TryGetValue(out var volume) ? volume : null,
        snapshot.Identity.NativeFileId.TryGetValue(out var fileId) ? fileId.HexValue : null,
        codec.CurrentVersion,
        codec.Encode(snapshot));
}
