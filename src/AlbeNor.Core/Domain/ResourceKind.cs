/*
 * Declares the optional display classification of a saved place, and a fixed set of short reason
 * codes that can accompany its recorded state.
 */
using AlbeNor.Core.Abstractions;

namespace AlbeNor.Core.Domain;

/// <summary>Optional UI classification only. Completeness and selection use identity fields.</summary>
public enum ResourceKind
{
    File,
    Folder,
    Url
}

/// <summary>
/// Plain string constants rather than an enum, so each reason is a fixed lowercase text code.
/// </summary>
public static class StateReasons
{
    public const string DriveOffline = "drive_offline";
    public const string Network = "network";
    public const string AccessDenied = "access_denied";
    public const string NotFound = "not_found";
    public const string KindChanged = "kind_changed";
    public const string IdChanged = "id_changed";
    public const string VolumeConflict = "volume_conflict";
    public const string ImportedUnresolved = "imported_unresolved";
}
