using AlbeNor.Core.Domain;
using AlbeNor.Core.Identity;
using AlbeNor.Core.Recovery;

namespace AlbeNor.Core.Abstractions;

/// <summary>Where the running build came from.</summary>
public enum AppChannel
{
    /// <summary>
    /// Direct is the default value, so an unset channel reads as Direct.
    /// </summary>
    Direct,
    Store
}

/// <summary>
/// Abstracts the running build’s channel and packaging state so Core code never
/// references Windows.ApplicationModel directly. The platform-specific implementation
/// probes the OS; tests supply a stub.
/// </summary>
public interface IAppPaths
{
    /// <summary>
    /// Supplies the channel that the analytics client turns into "store" or "direct".
    /// </summary>
    AppChannel Channel { get; }

    bool IsPackaged { get; }

    string DataRoot { get; }

    string DatabaseFile { get; }

    string LogsDirectory { get; }

    string SettingsFile { get; }

    string LicenseDirectory { get; }

    string AnalyticsFile { get; }

    /// <summary>
    /// Source of the analytics mode choice; how it is read is up to the implementation.
    /// </summary>
    string? AnalyticsModeSetting { get; }

    /// <summary>
    /// Lets the analytics endpoint be replaced; the client still only reports when the endpoint is
    /// HTTPS or loopback HTTP.
    /// </summary>
    string? AnalyticsEndpointOverride { get; }

    /// <summary>
    /// Startup-only marker retained for the existing fail-safe, which moves and
    /// merges nothing.
    /// </summary>
    bool IsRedirected { get; }

    string TempDirectory { get; }

    string PendingRestoreFile { get; }

    string SafetyBackupDirectory { get; }

    string DefaultBackupDirectory { get; }

    /// <summary>One-line summary for User Help (Settings).</summary>
    string Describe();
}

public interface IIdentityCodec
{
    /// <summary>
    /// Version written alongside encoded JSON and checked by TryDecode before any deserialising.
    /// </summary>
    int CurrentVersion { get; }

    string Encode(FileIdentitySnapshot snapshot);

    /// <summary>
    /// Decodes only when the non-null JSON envelope version matches this codec. A
    /// null or mismatched version returns false without attempting to deserialize.
    /// </summary>
    bool TryDecode(int? version, string json, out FileIdentitySnapshot? snapshot);
}

/// <summary>
/// None means nothing exists at the path, as distinct from a file or a directory.
/// </summary>
public enum PathKind
{
    None,
    File,
    Directory
}

public interface IPathKindProbe
{
    PathKind GetKind(string path);
}

public interface IVolumeCatalog
{
    /// <summary>
    /// A false here points to an offline drive rather than a missing item.
    /// </summary>
    bool IsMounted(string volumeId);

    bool IsRootReachable(string path);
}

/// <summary>
/// Discovers likely same-kind replacement candidates for a saved place.
/// </summary>
public interface ICandidateFinder
{
    /// <summary>
    /// folder selects whether directory or file candidates are sought; cancellation lets a slow
    /// search stop early.
    /// </summary>
    IReadOnlyList<string> Find(
        string lastKnownPath,
        bool folder,
        CancellationToken cancellation);
}

public interface IResourceResolver
{
    ResolutionResult Resolve(TrackedLocation tracked);
}

/// <summary>Opens content with its associated local application and reveals content in File Explorer.</summary>
public interface IShellLauncher
{
    void OpenPath(string path);

    void RevealInExplorer(string path);

    /// <summary>
    /// Returns whether the URL was handed off, unlike the path methods, which return nothing.
    /// </summary>
    bool OpenUrl(string url);
}

public interface ISpaceStore
{
    Space CreateSpace(string name, string? color = null, string? icon = null);

    void RenameSpace(Guid id, string name);

    /// <summary>Sets a Space's colour and icon; null clears either back to unset.</summary>
    void SetSpaceMarker(Guid id, string? color, string? icon);

    /// <summary>Persists the supplied Space identifiers in order.</summary>
    void SetSpaceOrder(IReadOnlyList<Guid> orderedIds);

    Space? GetSpace(Guid id);

    IReadOnlyList<SpaceSummary> ListActiveSpaces();

    /// <summary>Soft-deleted Spaces that the restore UI may still show.</summary>
    IReadOnlyList<SpaceSummary> ListDeletedSpaces();

    void SoftDeleteSpace(Guid id);

    /// <summary>
    /// Returns a string on restore; what it carries is up to the implementation.
    /// </summary>
    string RestoreSpace(Guid id);

    void PurgeSpace(Guid id);

    /// <summary>
    /// Returns how many Spaces were purged; only Spaces deleted before the given moment are
    /// affected.
    /// </summary>
    int PurgeExpiredSpaces(DateTimeOffset deletedBefore);

    /// <summary>Every text Snippet a Space carries, in order.</summary>
    IReadOnlyList<Snippet> ListSnippets(Guid spaceId);

    /// <summary>Adds a text Snippet to a Space.</summary>
    Snippet AddSnippet(Guid spaceId, string? title, string? label, string body, bool isCode = false);

    /// <summary>Changes a Snippet's title, label, body and code flag.</summary>
    bool UpdateSnippet(Guid snippetId, string? title, string? label, string body, bool isCode = false);

    /// <summary>Removes a Snippet from its Space, returning it so the removal can be undone.</summary>
    Snippet? RemoveSnippet(Guid snippetId);

    /// <summary>Puts a removed Snippet back in its original place.</summary>
    void RestoreSnippet(Snippet snippet);

    /// <summary>Persists the order of the Snippets in a Space by their stable identity.</summary>
    void SetSnippetOrder(Guid spaceId, IReadOnlyList<Guid> orderedIds);

    IReadOnlyList<SpaceItem> ListItems(Guid spaceId);

    Resource? GetResource(Guid id);

    AddOutcome AddIdentityResource(Guid spaceId, NewResource resource);

    AddOutcome AddUrl(Guid spaceId, string url, string urlKey, string title);

    void AddExistingToSpace(Guid spaceId, Guid resourceId);

    void SetLabel(Guid spaceId, Guid resourceId, string? label);

    /// <summary>
    /// Returns a snapshot so UndoRemove can put the item back exactly as it was.
    /// </summary>
    RemovedItemSnapshot? RemoveFromSpace(Guid spaceId, Guid resourceId);

    void UndoRemove(RemovedItemSnapshot snapshot);

    void SetTrustPath(Guid resourceId, bool trust);

    void SetContext(Guid resourceId, string? text);

    void RenameLink(Guid resourceId, string title);

    void SetItemOrder(Guid spaceId, IReadOnlyList<Guid> orderedResourceIds);

    /// <summary>
    /// Any single management operation on one resource.
    /// </summary>
    bool ApplyResolution(Guid resourceId, ResolutionApplication application);

    IReadOnlyList<ResourceHistoryEntry> GetHistory(Guid resourceId);

    IReadOnlyList<Resource> ListResourcesToValidate(
        Guid? spaceId = null,
        DateTimeOffset? verifiedBefore = null,
        bool includeNonAvailable = true);

    IReadOnlyDictionary<Guid, int> CountNeedingAttentionBySpace();

    IReadOnlyList<Guid> SpacesContaining(Guid resourceId);

    StoreDiagnostics GetDiagnostics();

    IReadOnlyList<Guid> FindOrphanResources();

    /// <summary>
    /// Returns the number of orphans repaired, zero when none.
    /// </summary>
    int RepairOrphans();

    /// <summary>
    /// Active Spaces and linked resources whose displayed content carries the
    /// given words.
    /// </summary>
    IReadOnlyList<SearchHit> Search(string userQuery, Guid? scopeSpaceId = null, int limit = 50);
}
