/*
 * Presents one Space as three bindable lists (file and folder rows, link rows and snippets) and
 * turns user commands into calls on the shared store, resource, dialog and launcher services. Most
 * changes follow one path: call a service, usually off the UI thread when it may touch the disk,
 * then call Reload to rebuild every list from the store, then ask the shell to refresh its Space
 * list and show a toast. Reload is the single place where rows are rebuilt, and it applies the
 * current column sort to file rows only. Single-row edits skip the rebuild and refresh just that
 * row from the store.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Input;
using AlbeNor.App.Mvvm;
using AlbeNor.App.Services;
using AlbeNor.Core.Domain;
using AlbeNor.Core.Services;

namespace AlbeNor.App.ViewModels;

public sealed class SpaceViewModel : ObservableObject
{
    private readonly AppServices _services;
    private readonly ShellViewModel _shell;
    /// <summary>
    /// Starts at the enum's default value, so the view opened first is whichever SpaceFilter member
    /// that is.
    /// </summary>
    private SpaceFilter _filter;
    /// <summary>
    /// None means file rows keep the order the store returns, which is also the order that
    /// drag-and-drop saves.
    /// </summary>
    private FileSort _fileSort;
    private bool _fileSortDescending;
    /// <summary>
    /// Replaced by Reload whenever the store returns a newer copy, so Name, colour and Subtitle
    /// follow store changes.
    /// </summary>
    private Space _space;

    public ObservableCollection<ResourceRowViewModel> FileRows { get; } = new();
    public ObservableCollection<ResourceRowViewModel> LinkRows { get; } = new();
    public ObservableCollection<SnippetViewModel> Snippets { get; } = new();

    public SpaceViewModel(Space space, AppServices services, ShellViewModel shell)
    {
        _space = space;
        _services = services;
        _shell = shell;

        // The async handlers are started and their tasks discarded, so each command returns at
        // once while the work continues.
        AddFilesCommand = new RelayCommand(() => _ = AddFilesAsync());
        AddFolderCommand = new RelayCommand(() => _ = AddFolderAsync());
        AddLinkCommand = new RelayCommand(() => _ = AddLinkAsync());
        PasteCommand = new RelayCommand(() => _ = PasteAsync());
        // The command parameter must be the text name of a SpaceFilter member, because Enum.Parse
        // throws on any other string.
        SelectFilterCommand = new RelayCommand(p => SelectedFilter = Enum.Parse<SpaceFilter>((string)p!));
        OpenCommand = new RelayCommand(p => _ = OpenAsync((ResourceRowViewModel)p!, false));
        // Reveals the item in its folder when the setting is exactly "ShowInFolder"; any other
        // setting opens it.
        DefaultActionCommand = new RelayCommand(p => _ = OpenAsync((ResourceRowViewModel)p!, _services.Settings.DoubleClickFileAction == "ShowInFolder"));
        ShowInFolderCommand = new RelayCommand(p => _ = OpenAsync((ResourceRowViewModel)p!, true));
        CopyPathCommand = new RelayCommand(p => CopyPath((ResourceRowViewModel)p!));
        RemoveCommand = new RelayCommand(p => Remove((ResourceRowViewModel)p!));
        AddToSpaceCommand = new RelayCommand(p => AddToAnotherSpace((ResourceRowViewModel)p!));
        FindFileCommand = new RelayCommand(p => _ = FindFileAsync((ResourceRowViewModel)p!));
        UseThisFileCommand = new RelayCommand(p => _ = UseThisFileAsync((ResourceRowViewModel)p!, false));
        AlwaysUseCommand = new RelayCommand(p => _ = UseThisFileAsync((ResourceRowViewModel)p!, true));
        ToggleTrustCommand = new RelayCommand(p => ToggleTrust((ResourceRowViewModel)p!));
        AddSnippetCommand = new RelayCommand(AddSnippet);
        EditSnippetCommand = new RelayCommand(p => EditSnippet((SnippetViewModel)p!));
        CopySnippetCommand = new RelayCommand(p => CopySnippet((SnippetViewModel)p!));
        RemoveSnippetCommand = new RelayCommand(p => RemoveSnippet((SnippetViewModel)p!));
        EditContextCommand = new RelayCommand(p => EditContext((ResourceRowViewModel)p!));
        EditLinkTitleCommand = new RelayCommand(p => EditLinkTitle((ResourceRowViewModel)p!));
        SortFilesCommand = new RelayCommand(p => SortFiles(Enum.Parse<FileSort>((string)p!)));

        // Fills the lists before the view binds, so a new instance never shows empty collections
        // for a Space that has items.
        Reload();
    }

    public Space Space => _space;
    public Guid Id => _space.Id;
    public string Name => _space.Name;
    public string ColorHex => Theme.SpaceMarkers.HexFor(_space.Color);
    public string Glyph => Theme.SpaceMarkers.GlyphFor(_space.Icon);

    public ICommand AddFilesCommand { get; }
    public ICommand AddFolderCommand { get; }
    public ICommand AddLinkCommand { get; }
    public ICommand PasteCommand { get; }
    public ICommand SelectFilterCommand { get; }
    public ICommand OpenCommand { get; }
    public ICommand DefaultActionCommand { get; }
    public ICommand ShowInFolderCommand { get; }
    public ICommand CopyPathCommand { get; }
    public ICommand RemoveCommand { get; }
    public ICommand AddToSpaceCommand { get; }
    public ICommand FindFileCommand { get; }
    public ICommand UseThisFileCommand { get; }
    public ICommand AlwaysUseCommand { get; }
    public ICommand ToggleTrustCommand { get; }
    public ICommand AddSnippetCommand { get; }
    public ICommand EditSnippetCommand { get; }
    public ICommand CopySnippetCommand { get; }
    public ICommand RemoveSnippetCommand { get; }
    public ICommand EditContextCommand { get; }
    public ICommand EditLinkTitleCommand { get; }
    public ICommand SortFilesCommand { get; }

    public SpaceFilter SelectedFilter
    {
        get => _filter;
        // Raises the visibility flags only when the value actually changes, because Set returns
        // false for the same value.
        set { if (Set(ref _filter, value)) RaiseVisibility(); }
    }

    public int FilesCount => FileRows.Count;
    public int LinksCount => LinkRows.Count;
    public int ItemCount => FileRows.Count + LinkRows.Count;

    public FileSort FileSortKey => _fileSort;
    public bool FileSortDescending => _fileSortDescending;
    public string NameArrow => Arrow(FileSort.Name);
    public string LocationArrow => Arrow(FileSort.Location);
    public string TypeArrow => Arrow(FileSort.Type);

    /// <summary>
    /// Only the column being sorted gets an arrow, " ▲" for ascending and " ▼" for descending;
    /// every other column gets an empty string.
    /// </summary>
    private string Arrow(FileSort key) => _fileSort != key ? "" : (_fileSortDescending ? " ▼" : " ▲");

    public int SnippetsCount => Snippets.Count;
    public bool HasSnippets => Snippets.Count > 0;
    public bool IsSnippetsEmpty => Snippets.Count == 0;

    public bool ShowFiles => _filter == SpaceFilter.Files;
    public bool ShowLinks => _filter == SpaceFilter.Links;
    public bool ShowSnippets => _filter == SpaceFilter.Snippets;
    public bool IsFilesEmpty => FileRows.Count == 0;
    public bool IsLinksEmpty => LinkRows.Count == 0;
    public bool HasFiles => FileRows.Count > 0;
    public bool HasLinks => LinkRows.Count > 0;
    /// <summary>
    /// With ItemCount 1 this begins "1 connected item", and with 3 it begins "3 connected items";
    /// the update time is converted to local time first.
    /// </summary>
    public string Subtitle => $"{ItemCount} connected item{(ItemCount == 1 ? "" : "s")} · Updated {_space.UpdatedUtc.ToLocalTime():MMM d, h:mm tt}";

    public SpaceFilter FilterFor(Resource resource)
        => resource.Kind is ResourceKind.Folder or ResourceKind.File ? SpaceFilter.Files : SpaceFilter.Links;

    public string AttentionText
    {
        get
        {
            // Counts file rows only, so link rows never add to the attention message; with 2
            // flagged rows it reads "2 items need your attention".
            var count = FileRows.Count(r => r.NeedsAttention);
            return count == 0 ? "" : $"{count} item{(count == 1 ? " needs" : "s need")} your attention";
        }
    }

    public bool HasAttention => FileRows.Any(r => r.NeedsAttention);

    public ResourceRowViewModel? HighlightedRow { get; private set; }

    public void Highlight(Guid resourceId)
    {
        // Looks through both lists; when no row has that id the highlight becomes null, and the
        // change is raised either way.
        HighlightedRow = FileRows.Concat(LinkRows).FirstOrDefault(r => r.ResourceId == resourceId);
        Raise(nameof(HighlightedRow));
    }

    public void Reload()
    {
        var fresh = _services.Store.GetSpace(_space.Id);
        // If the store no longer returns the Space, the previous copy is kept so the header can
        // still render.
        if (fresh is not null) _space = fresh;

        FileRows.Clear();
        LinkRows.Clear();
        var files = new List<ResourceRowViewModel>();
        // Links are added straight to LinkRows in store order; file rows are gathered first
        // because they must be sorted before they are shown.
        foreach (var item in _services.Store.ListItems(_space.Id))
        {
            var row = new ResourceRowViewModel(item);
            if (row.IsLink) LinkRows.Add(row); else files.Add(row);
        }

        foreach (var row in Sorted(files))
            FileRows.Add(row);

        Snippets.Clear();
        foreach (var s in _services.Store.ListSnippets(_space.Id))
            Snippets.Add(new SnippetViewModel(s));

        RaiseAll();
    }

    private IEnumerable<ResourceRowViewModel> Sorted(List<ResourceRowViewModel> rows)
    {
        // With no sort key the store's saved order is returned untouched.
        if (_fileSort == FileSort.None) return rows;

        Func<ResourceRowViewModel, string> key = _fileSort switch
        {
            FileSort.Name => r => r.DisplayName,
            FileSort.Location => r => r.Location,
            _ => r => r.TypeLabel,
        };

        // Ties break on name.
        var byKey = _fileSortDescending
            ? rows.OrderByDescending(key, StringComparer.CurrentCultureIgnoreCase)
            : rows.OrderBy(key, StringComparer.CurrentCultureIgnoreCase);
        // With two rows of type "PDF" named "b.pdf" and "A.pdf", the name tiebreak puts "A.pdf"
        // first; it stays ascending even when the key sort is descending.
        return byKey.ThenBy(r => r.DisplayName, StringComparer.CurrentCultureIgnoreCase);
    }

    /// <summary>
    /// Clicking a header cycles through three states: first click sorts ascending, second click
    /// sorts descending, third click clears the sort back to the saved order. Clicking a different
    /// header always starts that key ascending.
    /// </summary>
    private void SortFiles(FileSort key)
    {
        if (_fileSort == key)
        {
            if (!_fileSortDescending) _fileSortDescending = true;
            else { _fileSort = FileSort.None; _fileSortDescending = false; }
        }
        else
        {
            _fileSort = key;
            _fileSortDescending = false;
        }

        // Reload rebuilds and re-sorts the rows; the sort state and arrow properties are raised
        // afterwards because RaiseAll does not include them.
        Reload();
        Raise(nameof(FileSortKey));
        Raise(nameof(FileSortDescending));
        Raise(nameof(NameArrow));
        Raise(nameof(LocationArrow));
        Raise(nameof(TypeArrow));
    }

    /// <summary>
    /// Updates one existing row in place from a changed resource; a resource that has no row here
    /// is ignored.
    /// </summary>
    public void ApplyUpdate(Resource resource)
    {
        var row = FileRows.Concat(LinkRows).FirstOrDefault(r => r.ResourceId == resource.Id);
        if (row is null) return;
        row.Update(resource);
        // Only the attention values can change from a single-row update, so counts and visibility
        // are not raised.
        Raise(nameof(AttentionText));
        Raise(nameof(HasAttention));
    }

    private void RaiseVisibility()
    {
        Raise(nameof(ShowFiles));
        Raise(nameof(ShowLinks));
        Raise(nameof(ShowSnippets));
        Raise(nameof(HasSnippets));
        Raise(nameof(IsSnippetsEmpty));
        Raise(nameof(IsFilesEmpty));
        Raise(nameof(IsLinksEmpty));
        Raise(nameof(HasFiles));
        Raise(nameof(HasLinks));
    }

    private void RaiseAll()
    {
        Raise(nameof(Name));
        Raise(nameof(ColorHex));
        Raise(nameof(Glyph));
        Raise(nameof(FilesCount));
        Raise(nameof(LinksCount));
        Raise(nameof(ItemCount));
        Raise(nameof(SnippetsCount));
        Raise(nameof(Subtitle));
        Raise(nameof(AttentionText));
        Raise(nameof(HasAttention));
        RaiseVisibility();
    }

    private async Task AddFilesAsync()
    {
        // An empty selection means the dialog was cancelled, so nothing is added.
        var paths = _services.Dialogs.PickFiles("Add files to " + Name);
        if (paths.Count == 0) return;
        await AddIncomingAsync(new IncomingItems(paths, []));
    }

    private async Task AddFolderAsync()
    {
        var folder = _services.Dialogs.PickFolder("Add a folder to " + Name);
        if (folder is null) return;
        await AddIncomingAsync(new IncomingItems([folder], []));
    }

    private async Task AddLinkAsync()
    {
        var draft = _services.Dialogs.PromptLink();
        if (draft is null || string.IsNullOrWhiteSpace(draft.Url)) return;
        // The typed title is passed along so AddIncomingAsync can apply it to the new link.
        await AddIncomingAsync(new IncomingItems([], [draft.Url]), draft.Title);
    }

    private async Task PasteAsync()
    {
        // The clipboard is read off the UI thread; an empty result produces a hint toast instead
        // of an add.
        var items = await Task.Run(_services.Clipboard.Read);
        if (items.IsEmpty)
        {
            _shell.ShowToast("Nothing to paste. Copy files, a folder, a path or a web address first.");
            return;
        }
        await AddIncomingAsync(items);
    }

    /// <summary>
    /// Adds pasted, picked or dropped items to this Space and reports the result in one toast. The
    /// optional linkTitle is passed to every URL in the batch.
    /// </summary>
    public async Task AddIncomingAsync(IncomingItems items, string? linkTitle = null)
    {
        if (items.IsEmpty) return;

        // The id is captured before the await so the background work always targets the Space that
        // was shown when the add began.
        var spaceId = _space.Id;

        // Adding can touch the disk across a big folder, so it always runs off the UI thread.
        var (paths, urls) = await Task.Run(() =>
            (_services.Resources.AddPaths(spaceId, items.Paths),
             items.Urls.Select(u => _services.Resources.AddUrl(spaceId, u, linkTitle)).ToList()));

        // Results whose Outcome is null match neither pattern, so failed adds count as neither
        // added nor already present. Example: three paths where two are new and one is already
        // present give added 2 and already 1, and the toast reads "Added 2 items. Already in this
        // Space".
        var added = paths.Count(p => p.Outcome is { AlreadyInSpace: false }) +
                    urls.Count(u => u.Outcome is { AlreadyInSpace: false });
        var already = paths.Count(p => p.Outcome is { AlreadyInSpace: true }) +
                      urls.Count(u => u.Outcome is { AlreadyInSpace: true });
        var missing = paths.Count(p => p.Error == AddPathError.NotFound);
        var invalid = urls.Count(u => u.Invalid);

        // Reload runs after the background work, so the new rows come from the store's state after
        // the add.
        Reload();
        _shell.RefreshSpaces(keepSelection: true);

        // Only connections that were actually created are worth a check now.
        foreach (var outcome in Created(paths, urls))
            _services.Coordinator.ValidateResource(outcome.Id);

        var message = new List<string>();
        if (added > 0) message.Add($"Added {added} item{(added == 1 ? "" : "s")}");
        if (already > 0) message.Add(already == 1 ? "Already in this Space" : $"{already} were already in this Space");
        if (missing > 0) message.Add(missing == 1 ? "Couldn't find that file or folder" : $"Couldn't find {missing} of them");
        if (invalid > 0) message.Add("That doesn't look like a web address");

        if (message.Count > 0)
            _shell.ShowToast(string.Join(". ", message));
    }

    /// <summary>
    /// Builds the list of newly created resources from the path results.
    /// </summary>
    private static IEnumerable<AddOutcomeRef> Created(
        IReadOnlyList<AddPathResult> paths, IReadOnlyList<AddUrlResult> urls)
        => paths.Where(p => p.Outcome is { Created: true })
                .Select(p => new AddOutcomeRef(p.Outcome!.Resource.Id));

    private readonly record struct AddOutcomeRef(Guid Id);

    private async Task OpenAsync(ResourceRowViewModel row, bool reveal)
    {
        if (row.IsLink)
        {
            // A null Url becomes an empty string; a false result from OpenUrl leads to the toast.
            if (!_services.Launcher.OpenUrl(row.Resource.Url ?? ""))
                _shell.ShowToast("AlbeNor only opens web and email links.");
            return;
        }

        // Try to heal a mismatched connection before resorting to an error.
        var resolved = await _services.Coordinator.ResolveNowAsync(row.ResourceId);
        // The freshly resolved resource, if any, decides what happens next; the row's cached copy
        // is used only when resolving returns null.
        var resource = resolved ?? row.Resource;
        if (resolved is not null)
            _services.Ui.Post(() => ApplyUpdate(resolved));

        if (resource.State is ResourceState.Unavailable)
        {
            _shell.ShowToast("Offline. " + row.StatusTooltip);
            return;
        }

        if (resource.State is ResourceState.NeedsFind)
        {
            _shell.ShowToast(row.StatusText + ". AlbeNor couldn't find it where it used to be.");
            return;
        }

        // A file resource without a path has nothing to open, so the method returns without a
        // message.
        if (resource.Path is null) return;
        var path = resource.Path;

        try
        {
            // Launching runs off the UI thread; only the three caught exception types become a
            // toast.
            await Task.Run(() =>
            {
                if (reveal) _services.Launcher.RevealInExplorer(path);
                else _services.Launcher.OpenPath(path);
            });
        }
        catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception or IOException)
        {
            _shell.ShowToast("Couldn't open it. " + ex.Message);
        }
    }

    private void CopyPath(ResourceRowViewModel row)
    {
        // A missing URL or path copies an empty string, and the toast still appears.
        var text = row.IsLink ? row.Resource.Url ?? "" : row.Resource.Path ?? "";
        _services.Clipboard.SetText(text);
        _shell.ShowToast(row.IsLink ? "Link copied" : "Path copied");
    }

    private void Remove(ResourceRowViewModel row)
    {
        // A null snapshot means nothing was removed, so no reload or toast follows.
        var snapshot = _services.Resources.Remove(_space.Id, row.ResourceId);
        if (snapshot is null) return;

        Reload();
        _shell.RefreshSpaces(keepSelection: true);
        var name = row.DisplayName;
        // The toast carries an undo action that restores the snapshot and rebuilds the lists; the
        // name is taken from the row, which still holds it after Reload replaces the row objects.
        _shell.ShowToast($"Removed “{name}” from {Name}", () =>
        {
            _services.Resources.UndoRemove(snapshot);
            Reload();
            _shell.RefreshSpaces(keepSelection: true);
        });
    }

    private void AddToAnotherSpace(ResourceRowViewModel row)
    {
        // Ids of Spaces that already hold this resource, used to mark choices that would change
        // nothing.
        var already = _services.Store.SpacesContaining(row.ResourceId).ToHashSet();
        var choices = _services.Store.ListActiveSpaces()
            .Select(x => x.Space)
            .Where(x => x.Id != _space.Id)
            .Select(x => new SpaceChoice(x, already.Contains(x.Id)))
            .ToList();

        // The current Space is excluded, so this is empty when no other active Space exists.
        if (choices.Count == 0)
        {
            _shell.ShowToast("Create another Space first.");
            return;
        }
        if (choices.All(c => c.AlreadyHas))
        {
            _shell.ShowToast("It's already in every other Space.");
            return;
        }

        var target = _services.Dialogs.PickSpace("Add to another Space", choices);
        if (target is null) return;

        _services.Resources.AddToSpace(target.Id, row.ResourceId);
        Reload();
        _shell.RefreshSpaces(keepSelection: true);
        _shell.ShowToast("Also added to " + target.Name);
    }

    /// <summary>Point a connection at a new location.</summary>
    private async Task FindFileAsync(ResourceRowViewModel row)
    {
        // A missing path is sent as an empty string, and the folder flag lets the dialog ask for
        // the right kind of item.
        var request = new FindFileRequest(row.Resource.Name, row.Resource.Path ?? "", row.IsFolder);

        // The dialog asks first. Anything that needs the disk waits until a location is actually chosen.
        var choice = _services.Dialogs.ShowFindFile(request);

        // Any other action, or Pick without a path, falls out of the switch and does nothing.
        switch (choice.Action)
        {
            case FindFileAction.Remove:
                // Goes through Remove, so the toast with undo applies here as well.
                Remove(row);
                return;

            case FindFileAction.Pick when choice.Path is not null:
                // Only this step touches the disk, so only it runs off the UI thread.
                var result = await Task.Run(() => _services.Resources.FindFile(_space.Id, row.ResourceId, choice.Path));
                switch (result.Status)
                {
                    case FindFileStatus.Success:
                        Reload();
                        _shell.RefreshSpaces(keepSelection: true);
                        _shell.ShowToast($"Found it. “{row.DisplayName}” now points to its new location.");
                        break;
                    // The chosen location already belonged to another item in this Space, so the
                    // lists are rebuilt to show the combined entry.
                    case FindFileStatus.MergedIntoExisting:
                        Reload();
                        _shell.RefreshSpaces(keepSelection: true);
                        _shell.ShowToast("That one is already in this Space, so AlbeNor is using it.");
                        break;
                    case FindFileStatus.KindMismatch:
                        _shell.ShowToast(row.IsFolder
                            ? "That's a file. Choose the folder."
                            : "That's a folder. Choose the file.");
                        break;
                    // Covers any status not named above.
                    default:
                        _shell.ShowToast("AlbeNor couldn't read that location.");
                        break;
                }
                break;
        }
    }

    /// <summary>
    /// Accepts whatever is now at the resource's location; with always true the acceptance is kept
    /// for later changes as well.
    /// </summary>
    private async Task UseThisFileAsync(ResourceRowViewModel row, bool always)
    {
        var accepted = await Task.Run(() => _services.Resources.UseThisFile(row.ResourceId, always));
        // A refusal means the item has gone, so the row is re-resolved to show its current state
        // and the shell recounts attention.
        if (!accepted)
        {
            var now = await _services.Coordinator.ResolveNowAsync(row.ResourceId);
            if (now is not null) _services.Ui.Post(() => ApplyUpdate(now));

            _shell.ShowToast(row.IsFolder
                ? "That folder isn't there any more."
                : "That file isn't there any more.");
            _shell.RefreshAttention();
            return;
        }

        // After an accepted change the lists are rebuilt; a toast appears only for the always
        // choice.
        Reload();
        _shell.RefreshSpaces(keepSelection: true);
        if (always)
            _shell.ShowToast("Okay. AlbeNor will keep using whatever is at this location.");
    }

    private void ToggleTrust(ResourceRowViewModel row)
    {
        // Writes the opposite of the row's current flag, then re-reads only this resource, so the
        // row updates without a full Reload.
        _services.Store.SetTrustPath(row.ResourceId, !row.TrustPath);
        var fresh = _services.Store.GetResource(row.ResourceId);
        if (fresh is not null) row.Update(fresh);
    }

    public SnippetViewModel? HighlightedSnippet { get; private set; }

    public void HighlightSnippet(Guid snippetId)
    {
        HighlightedSnippet = Snippets.FirstOrDefault(x => x.Id == snippetId);
        Raise(nameof(HighlightedSnippet));
    }

    private void AddSnippet()
    {
        // Opens the editor with an empty draft; a cancelled dialog or a blank body saves nothing.
        var draft = _services.Dialogs.EditSnippet(new SnippetDraft(null, null, "", false), isNew: true);
        if (draft is null || string.IsNullOrWhiteSpace(draft.Body)) return;

        _services.Store.AddSnippet(_space.Id, draft.Title, draft.Label, draft.Body, draft.IsCode);
        Reload();
        // Switches to the Snippets tab after reloading, so the new snippet is in view.
        SelectedFilter = SpaceFilter.Snippets;
        _shell.RefreshSpaces(keepSelection: true);
    }

    private void EditSnippet(SnippetViewModel snippet)
    {
        // Starts the editor from the snippet's current draft; a blank body is treated like a
        // cancel.
        var draft = _services.Dialogs.EditSnippet(snippet.Draft, isNew: false);
        if (draft is null || string.IsNullOrWhiteSpace(draft.Body)) return;

        _services.Store.UpdateSnippet(snippet.Id, draft.Title, draft.Label, draft.Body, draft.IsCode);
        Reload();
    }

    private void CopySnippet(SnippetViewModel snippet)
    {
        _services.Clipboard.SetText(snippet.Body);
        _shell.ShowToast("Copied");
    }

    private void RemoveSnippet(SnippetViewModel snippet)
    {
        // A null result means nothing was removed; otherwise the toast offers undo, which restores
        // the snippet and reloads.
        var removed = _services.Store.RemoveSnippet(snippet.Id);
        if (removed is null) return;

        Reload();
        _shell.ShowToast("Snippet removed", () =>
        {
            _services.Store.RestoreSnippet(removed);
            Reload();
        });
    }

    /// <summary>
    /// Moves a dragged snippet to the target's position and saves the whole order. With [A, B, C],
    /// dragging A onto C gives [B, C, A].
    /// </summary>
    public void MoveSnippet(SnippetViewModel dragged, SnippetViewModel target)
    {
        int from = Snippets.IndexOf(dragged), to = Snippets.IndexOf(target);
        // Ignores items not in the list and drops onto the item itself.
        if (from < 0 || to < 0 || from == to) return;

        Snippets.Move(from, to);
        // The full id list is saved so the store's order matches what is shown.
        _services.Store.SetSnippetOrder(_space.Id, Snippets.Select(x => x.Id).ToList());
    }

    public void MoveFile(ResourceRowViewModel dragged, ResourceRowViewModel target)
    {
        // Dragging is refused while a column sort is active, because the next Reload would re-sort
        // and drop the manual order.
        if (_fileSort != FileSort.None)
        {
            _shell.ShowToast("Clear the column sort to drag files into your own order.");
            return;
        }

        int from = FileRows.IndexOf(dragged), to = FileRows.IndexOf(target);
        if (from < 0 || to < 0 || from == to) return;

        FileRows.Move(from, to);
        // Saves the new order of the file rows to the store.
        _services.Store.SetItemOrder(_space.Id, FileRows.Select(x => x.ResourceId).ToList());
    }

    /// <summary>
    /// Reorders link rows the same way; links are never column-sorted, so no sort check is needed.
    /// </summary>
    public void MoveLink(ResourceRowViewModel dragged, ResourceRowViewModel target)
    {
        int from = LinkRows.IndexOf(dragged), to = LinkRows.IndexOf(target);
        if (from < 0 || to < 0 || from == to) return;

        LinkRows.Move(from, to);
        _services.Store.SetItemOrder(_space.Id, LinkRows.Select(x => x.ResourceId).ToList());
    }

    private void EditLinkTitle(ResourceRowViewModel row)
    {
        var title = _services.Dialogs.PromptText("Link title", "Title for this link", row.DisplayName, "Save");
        // A null or blank title, such as from a cancelled prompt, leaves the link unchanged.
        if (string.IsNullOrWhiteSpace(title)) return;
        _services.Store.RenameLink(row.ResourceId, title);
        RefreshRow(row);
    }

    private void EditContext(ResourceRowViewModel row)
    {
        var text = _services.Dialogs.EditContext(row.DisplayName, row.Context);
        // Only null counts as cancel; an empty string is saved, which clears the context.
        if (text is null) return; // cancelled
        _services.Store.SetContext(row.ResourceId, text);
        RefreshRow(row);
    }

    /// <summary>
    /// Re-reads one resource from the store and updates its row in place; if the store returns null
    /// the row keeps its old values.
    /// </summary>
    private void RefreshRow(ResourceRowViewModel row)
    {
        var fresh = _services.Store.GetResource(row.ResourceId);
        if (fresh is not null) row.Update(fresh);
    }

    /// <summary>Active Spaces this same connection lives in.</summary>
    public IReadOnlyList<(Guid Id, string Name)> SpacesHolding(ResourceRowViewModel row)
    {
        var ids = _services.Store.SpacesContaining(row.ResourceId).ToHashSet();
        return _services.Store.ListActiveSpaces()
            .Where(x => ids.Contains(x.Space.Id))
            .Select(x => (x.Space.Id, x.Space.Name))
            .ToList();
    }

    /// <summary>
    /// Passes the resource id to the shell together with the Space id, so the Space that opens can
    /// highlight the same resource.
    /// </summary>
    public void OpenSpaceHolding(Guid spaceId, ResourceRowViewModel row)
        => _shell.OpenSpace(spaceId, row.ResourceId);
}
