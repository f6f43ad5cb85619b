/*
 * Projects a SpaceItem into the strings and flags one resource row shows, keeping only the
 * resource, label and space count and deriving everything else from them on each read. Update
 * swaps in a new Resource and raises change notifications for the properties that depend on it, so
 * bound views re-read them. UpdateSpaceCount does the same for the "also in" properties. The space
 * id and label are fixed at construction.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using Microsoft.Win32;
using AlbeNor.App.Mvvm;
using AlbeNor.App.Services;
using AlbeNor.Core.Domain;

namespace AlbeNor.App.ViewModels;

/// <summary>
/// One resource row as the view sees it — a <see cref="SpaceItem"/> projected for
/// display, so the XAML never wrangles domain types or computes its own strings.
/// </summary>
public sealed class ResourceRowViewModel : ObservableObject
{
    /// <summary>
    /// Replaced by Update; every resource-derived property reads this field live instead of caching
    /// a result.
    /// </summary>
    private Resource _resource;
    private string _label;
    private int _spaceCount;

    public ResourceRowViewModel(SpaceItem item)
    {
        _resource = item.Resource;
        _label = item.Label;
        _spaceCount = item.SpaceCount;
        // The one property set only here, because neither Update nor UpdateSpaceCount touches the
        // space id.
        SpaceId = item.SpaceId;
    }

    public Guid SpaceId { get; }
    public Guid ResourceId => _resource.Id;
    public Resource Resource => _resource;
    public ResourceKind Kind => _resource.Kind;
    public bool IsLink => _resource.Kind == ResourceKind.Url;
    public bool IsFolder => _resource.Kind == ResourceKind.Folder;

    /// <summary>The Space's own label wins over the technical file name.</summary>
    public string DisplayName => string.IsNullOrWhiteSpace(_label) ? _resource.Name : _label;

    /// <summary>
    /// For links this is the URL. For other resources it is the parent directory of the path:
    /// "C:\Docs\report.pdf" gives "C:\Docs". Paths longer than three characters lose trailing
    /// separators first, so the folder "C:\Docs\" gives "C:\" rather than "C:\Docs". A root such as
    /// "C:\" is left untouched, and because GetDirectoryName returns null for a root, the path
    /// itself is shown.
    /// </summary>
    public string Location => IsLink
        ? (_resource.Url ?? "")
        : Path.GetDirectoryName((_resource.Path ?? "").Length > 3
            ? (_resource.Path ?? "").TrimEnd('\\', '/')
            : (_resource.Path ?? "")) is { Length: > 0 } parent ? parent : (_resource.Path ?? "");

    /// <summary>The friendly type word: "Folder", "Link", "PDF file", "ONE file"…</summary>
    public string TypeLabel
    {
        get
        {
            if (IsLink) return "Link";
            if (IsFolder) return "Folder";
            // The extension comes from Name rather than Path, so "notes.pdf" gives "PDF file" and
            // a name with no extension gives "File".
            var ext = Path.GetExtension(_resource.Name).TrimStart('.');
            return ext.Length == 0 ? "File" : ext.ToUpperInvariant() + " file";
        }
    }

    /// <summary>The fallback glyph, used only when no real Windows icon is available.</summary>
    public string Glyph => IsLink ? "\uE71B" : IsFolder ? "\uE8B7" : "\uE8A5";

    /// <summary>The genuine Windows icon for this resource — the same one Explorer shows.</summary>
    public System.Windows.Media.ImageSource? Icon => Services.ShellIcons.For(_resource);

    /// <summary>True while a real icon is available; otherwise the glyph fallback shows.</summary>
    public bool HasIcon => Icon != null;
    /// <summary>
    /// Each of these reads Icon, which asks ShellIcons for the icon again on every evaluation.
    /// </summary>
    public bool NoIcon => Icon == null;

    public string? Context => _resource.Context;
    public bool HasContext => !string.IsNullOrWhiteSpace(_resource.Context);
    public string ContextTooltip => HasContext ? _resource.Context! : "Add context";
    public string ContextAccessibleName => (HasContext ? "Edit context" : "Add context") + " for " + DisplayName;
    public string RowActionsName => "Actions for " + DisplayName;

    /// <summary>
    /// Gives screen readers and list text the status alongside the name, for example "report.pdf,
    /// Offline".
    /// </summary>
    public override string ToString() => HasStatus
        ? DisplayName + ", " + StatusText
        : DisplayName;
    public string ContextMenuLabel => HasContext ? "Edit context..." : "Add context...";
    /// <summary>"2 Spaces" when the item appears in other Spaces too, else empty.</summary>
    public string AlsoIn => _spaceCount > 1 ? $"{_spaceCount - 1} Space{(_spaceCount - 1 == 1 ? "" : "s")}" : "";
    public string AlsoInDescription => _spaceCount > 1
        ? $"Also in {_spaceCount - 1} other Space{(_spaceCount - 1 == 1 ? "" : "s")}. Click to see them."
        : "";
    public bool HasAlsoIn => _spaceCount > 1;

    /// <summary>The friendly status word; empty when the item is healthy.</summary>
    public string StatusText => _resource.State switch
    {
        ResourceState.Unavailable => "Offline",
        ResourceState.NeedsFind => IsFolder ? "Folder unavailable" : "File unavailable",
        ResourceState.Changed => IsFolder ? "This folder changed" : "This file changed",
        _ => ""
    };

    public bool TrustPath => _resource.TrustPath;
    public bool ShowFindFile => _resource.State == ResourceState.NeedsFind;
    public bool ShowChangedActions => _resource.State == ResourceState.Changed;
    public string FindLabel => IsFolder ? "Find Folder" : "Find File";
    public string UseLabel => IsFolder ? "Use this folder" : "Use this file";

    /// <summary>
    /// True for any state other than Available, including one that StatusText maps to an empty
    /// string.
    /// </summary>
    public bool HasStatus => _resource.State != ResourceState.Available;
    public bool IsOffline => _resource.State == ResourceState.Unavailable;
    public bool NeedsAttention => _resource.State is ResourceState.NeedsFind or ResourceState.Changed;

    /// <summary>The plain-language reason behind a problem, for the status tooltip.</summary>
    public string StatusTooltip
    {
        get
        {
            // StateReason is consulted only for Unavailable, and an unrecognised reason falls back
            // to the generic sentence.
            return _resource.State switch
            {
                ResourceState.Unavailable => _resource.StateReason switch
                {
                    StateReasons.DriveOffline => "This drive isn't connected. It will reconnect automatically.",
                    StateReasons.Network => "This network location isn't reachable right now.",
                    StateReasons.AccessDenied => "AlbeNor can't read this location right now.",
                    _ => "This location isn't available right now."
                },
                ResourceState.NeedsFind => "AlbeNor couldn't find it where it used to be.",
                ResourceState.Changed => "A different file is now at this location.",
                _ => ""
            };
        }
    }

    /// <summary>
    /// Takes the new resource whole and then notifies the bound properties; the label, space id and
    /// space count stay as they were.
    /// </summary>
    public void Update(Resource resource)
    {
        _resource = resource;
        Raise(nameof(Resource));
        Raise(nameof(Context));
        Raise(nameof(HasContext));
        Raise(nameof(ContextTooltip));
        Raise(nameof(ContextMenuLabel));
        Raise(nameof(ContextAccessibleName));
        Raise(nameof(RowActionsName));
        Raise(nameof(Icon));
        Raise(nameof(HasIcon));
        Raise(nameof(NoIcon));
        Raise(nameof(DisplayName));
        Raise(nameof(Location));
        Raise(nameof(TypeLabel));
        Raise(nameof(StatusText));
        Raise(nameof(HasStatus));
        Raise(nameof(IsOffline));
        Raise(nameof(NeedsAttention));
        Raise(nameof(StatusTooltip));
        Raise(nameof(TrustPath));
        Raise(nameof(ShowFindFile));
        Raise(nameof(ShowChangedActions));
    }

    /// <summary>
    /// Kept apart from Update because the count comes from the Space membership rather than from
    /// the Resource.
    /// </summary>
    public void UpdateSpaceCount(int count)
    {
        _spaceCount = count;
        Raise(nameof(AlsoIn));
        Raise(nameof(AlsoInDescription));
        Raise(nameof(HasAlsoIn));
    }
}
