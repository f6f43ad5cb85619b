using AlbeNor.Core.Abstractions;
using AlbeNor.Core.Domain;
using AlbeNor.Core.Identity;
using AlbeNor.Core.Urls;

namespace AlbeNor.Core.Services;

/// <summary>
/// Adds, relinks and removes saved resources in a space; all persistence goes through the store,
/// and path kind and identity come from the injected probe and acquisition service.
/// </summary>
public sealed class ResourceService
{
    private readonly ISpaceStore store;
    private readonly IFileIdentityAcquisitionService acquire;
    private readonly IPathKindProbe kinds;
    private readonly IIdentityCodec codec;

    public ResourceService(
        ISpaceStore store, IFileIdentityAcquisitionService acquire,
        IPathKindProbe kinds, IIdentityCodec codec)
    {
        this.store = store;
        this.acquire = acquire;
        this.kinds = kinds;
        this.codec = codec;
    }

    /// <summary>Add one dropped/picked path: inspect the kind, acquire identity,
    /// then commit through the storage layer.</summary>
    public AddPathResult AddPath(Guid spaceId, string rawPath)
    {
        // Strips surrounding whitespace and quotes so a quoted path from a shell drop still
        // resolves.
        var path = rawPath.Trim().Trim('"');

        string fullPath;
        // Malformed input becomes a NotFound result for this path only, so one bad entry in a
        // multi-item drop does not abort the rest.
        try { fullPath = Path.GetFullPath(path); }
        catch (Exception e) when (e is ArgumentException or NotSupportedException
                                    or PathTooLongException)
        {
            // The raw text is echoed because no full path could be produced.
            return new AddPathResult(rawPath, null, AddPathError.NotFound);
        }

        var kind = kinds.GetKind(fullPath);
        if (kind == PathKind.None)
        {
            return new AddPathResult(fullPath, null, AddPathError.NotFound);
        }

        // Identity is taken before the row is written, so the stored row carries the identity of
        // the file as it was at add time.
        var snapshot = acquire.Acquire(fullPath);

        // Display path = the normalized path string when available.
        var displayPath = snapshot.Identity.NormalizedPath.TryGetValue(out var norm)
            ? norm : fullPath;

        var id = IdentityFields.From(snapshot, codec);

        var newResource = new NewResource(
            Kind: kind == PathKind.Directory ? ResourceKind.Folder : ResourceKind.File,
            Name: DisplayName(displayPath),
            Path: displayPath,
            VolumeId: id.VolumeId,
            NativeId: id.NativeId,
            IdentityVersion: id.IdentityVersion,
            IdentityJson: id.IdentityJson);

        // The store decides whether this identity already has a row, so adding the same file twice
        // goes through its outcome rather than always inserting.
        var outcome = store.AddIdentityResource(spaceId, newResource);
        return new AddPathResult(fullPath, outcome, AddPathError.None);
    }

    /// <summary>Add many paths (e.g. a multi-item drop). Order-preserving; each path is
    /// handled independently, so an unparsable or missing path yields NotFound for just itself.</summary>
    public IReadOnlyList<AddPathResult> AddPaths(Guid spaceId, IEnumerable<string> paths)
    {
        // ToList runs every add right away, so all rows are written before the caller walks the
        // results.
        return paths.Select(p => AddPath(spaceId, p)).ToList();
    }

    /// <summary>Add a URL: trim, normalize to the identity-key
    /// string. Invalid → UrlInvalid with no row.</summary>
    public AddUrlResult AddUrl(Guid spaceId, string text, string? title = null)
    {
        var trimmed = text.Trim();
        var normalized = UrlIdentity.Normalize(trimmed);
        // A null from the normalizer marks unusable text, and the store is never called for it.
        if (normalized == null)
        {
            return new AddUrlResult(text, null, Invalid: true);   // nothing saved
        }

        // Schemeless input is opened over https.
        var openAt = trimmed.Contains("://", StringComparison.Ordinal)
            ? trimmed
            : "https://" + trimmed;

        // Without a title the name is the normalized key cut to 80 characters, e.g. a
        // 120-character key keeps its first 80.
        var displayName = string.IsNullOrWhiteSpace(title)
            ? (normalized.Length > 80 ? normalized[..80] : normalized)
            : title.Trim();

        var outcome = store.AddUrl(spaceId, openAt, normalized, displayName);
        return new AddUrlResult(text, outcome, Invalid: false);
    }

    /// <summary>Remove from the space, returning the snapshot for undo.</summary>
    public RemovedItemSnapshot? Remove(Guid spaceId, Guid resourceId) =>
        store.RemoveFromSpace(spaceId, resourceId);

    /// <summary>Undo the remove via the snapshot.</summary>
    public void UndoRemove(RemovedItemSnapshot snapshot) => store.UndoRemove(snapshot);

    /// <summary>Link an existing saved resource
    /// into another space.</summary>
    public void AddToSpace(Guid spaceId, Guid resourceId) => store.AddExistingToSpace(spaceId, resourceId);

    /// <summary>Use This File: re-acquire identity, confirm record.
    /// True if the record now holds and still exists.</summary>
    public bool UseThisFile(Guid resourceId, bool alwaysUseFileAtThisLocation = false)
    {
        var r = store.GetResource(resourceId);
        // A missing row or a row with no path, such as a URL, cannot be confirmed.
        if (r?.Path == null) { return false; }
        var expected = r.Kind == ResourceKind.Folder ? PathKind.Directory : PathKind.File;
        // A file and a folder are never swapped for each other, even when found at the same path.
        if (kinds.GetKind(r.Path) != expected) { return false; }

        var id = IdentityFields.From(acquire.Acquire(r.Path), codec);
        var ok = store.ApplyResolution(resourceId, new ResolutionApplication(
            ResourceState.Available, MarkVerified: true,
            NewVolumeId: id.VolumeId, NewNativeId: id.NativeId,
            NewIdentityVersion: id.IdentityVersion, NewIdentityJson: id.IdentityJson,
            History: ResourceHistoryKind.Confirmed));
        // Trust is set only after the record was confirmed, never for a failed resolution.
        if (ok && alwaysUseFileAtThisLocation)
        {
            // Always trust this location.
            store.SetTrustPath(resourceId, true);
        }
        return ok;
    }

    /// <summary>Find File: user supplies the file/folder
    /// explicitly. Kind gating, re-identify, replace identity, Found By User; merge reuse
    /// when the new identity already belongs to another row.</summary>
    public FindFileResult FindFile(Guid spaceId, Guid resourceId, string pickedPath)
    {
        var r = store.GetResource(resourceId);
        // A missing row is reported the same way as a missing path.
        if (r == null || r.Kind == ResourceKind.Url)   // URLs are not identity-resolved
        {
            return new FindFileResult(FindFileStatus.NotFound, null);
        }

        // Unlike AddPath, a malformed picked path is not caught here and the exception reaches the
        // caller.
        var full = Path.GetFullPath(pickedPath.Trim().Trim('"'));
        var actual = kinds.GetKind(full);
        if (actual == PathKind.None)
        {
            return new FindFileResult(FindFileStatus.NotFound, null);
        }
        var expected = r.Kind == ResourceKind.Folder ? PathKind.Directory : PathKind.File;
        if (actual != expected)
        {
            return new FindFileResult(FindFileStatus.KindMismatch, null);
        }

        var snapshot = acquire.Acquire(full);
        var displayPath = snapshot.Identity.NormalizedPath.TryGetValue(out var norm) ? norm : full;
        var id = IdentityFields.From(snapshot, codec);

        var ok = store.ApplyResolution(resourceId, new ResolutionApplication(
            State: ResourceState.Available,
            MarkVerified: true,
            NewName: null,                     // user's display name persists
            NewPath: displayPath,
            NewVolumeId: id.VolumeId,
            NewNativeId: id.NativeId,
            NewIdentityVersion: id.IdentityVersion,
            NewIdentityJson: id.IdentityJson,
            History: ResourceHistoryKind.FoundByUser));

        // A false result here is treated as the identity already belonging to another row, which
        // leads to the merge below.
        if (ok)
        {
            return new FindFileResult(FindFileStatus.Success, store.GetResource(resourceId));
        }

        // Merge reuse: the file's identity now belongs to another row.
        var outcome = store.AddIdentityResource(spaceId, new NewResource(
            r.Kind, DisplayName(displayPath), displayPath,
            id.VolumeId, id.NativeId, id.IdentityVersion, id.IdentityJson));
        store.RemoveFromSpace(spaceId, resourceId);   // drop the found row from this space
        return new FindFileResult(FindFileStatus.MergedIntoExisting, outcome.Resource);
    }

    private static string DisplayName(string path)
    {
        // Paths of three characters or fewer keep their trailing separator, so a drive root such
        // as "C:\" stays intact and is used as its own name.
        var trimmed = path.Length > 3 ? path.TrimEnd('\\', '/') : path;   // keep "C:\"
        var name = Path.GetFileName(trimmed);
        return string.IsNullOrEmpty(name) ? trimmed : name;
    }
}
