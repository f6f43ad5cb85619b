/*
 * Keeps the main window's state in step with the store and the validation coordinator. Every
 * active space is held once in _all, sorted by sort order, and mirrored into the filtered
 * VisibleSpaces. Choosing a space builds a fresh SpaceViewModel, saves it as the last space and
 * asks for validation. Search runs on the thread pool, and a sequence number discards results that
 * are out of date. Each create, rename, delete, restore and purge calls the store and then
 * RefreshSpaces, and toasts and volume-change handling are debounced with cancellation tokens.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using AlbeNor.App.Mvvm;
using AlbeNor.App.Services;
using AlbeNor.Core.Domain;
using AlbeNor.Core.Recovery;

namespace AlbeNor.App.ViewModels;

/// <summary>
/// Main window state: the space list and its text filter, the open space, search, recently deleted
/// spaces, toasts and licence lock. Everything that touches bound collections runs on the UI
/// thread, either directly or through _services.Ui.Post.
/// </summary>
public sealed class ShellViewModel : ObservableObject
{
    /// <summary>
    /// How long a toast stays before ShowToast's delayed hide runs, unless a newer toast cancels
    /// that timer first.
    /// </summary>
    private static readonly TimeSpan ToastLifetime = TimeSpan.FromSeconds(8);
    /// <summary>
    /// Initialize purges deleted spaces whose cutoff is older than the current UTC time minus this
    /// span.
    /// </summary>
    private static readonly TimeSpan TrashRetention = TimeSpan.FromDays(30);

    private readonly AppServices _services;
    /// <summary>
    /// All active spaces in sort order, whatever the filter. Items are reused across refreshes, so
    /// VisibleSpaces, the selection and search lookups can compare them by reference.
    /// </summary>
    private readonly List<SpaceListItemViewModel> _all = new();

    private string _filterText = "";
    private SpaceListItemViewModel? _selected;
    private SpaceViewModel? _current;
    private CancellationTokenSource? _toastCts;

    private string _searchText = "";
    private bool _searchThisSpace;
    /// <summary>
    /// Each SearchAsync call increments this. A call whose number no longer matches when its
    /// background search ends drops its hits. For example, typing "a" then "ab" starts searches 1
    /// and 2, and if search 1 finishes last, its results are discarded.
    /// </summary>
    private int _searchSeq;
    public ObservableCollection<SearchResultViewModel> SearchResults { get; } = new();

    private bool _windowActive = true;
    /// <summary>
    /// ShowSearchPopup depends on this value, so the popup hides while the window is inactive even
    /// though the search text is kept.
    /// </summary>
    public bool IsWindowActive { get => _windowActive; set { if (Set(ref _windowActive, value)) Raise(nameof(ShowSearchPopup)); } }
    public ObservableCollection<SpaceListItemViewModel> VisibleSpaces { get; } = new();
    public ObservableCollection<TrashItemViewModel> TrashItems { get; } = new();

    public ShellViewModel(AppServices services)
    {
        _services = services;
        Toast = new ToastViewModel();

        NewSpaceCommand = new RelayCommand(NewSpace);
        RenameSpaceCommand = new RelayCommand(RenameCurrent, () => Current != null);
        MarkerCommand = new RelayCommand(ChangeMarker, () => Current != null);
        DeleteSpaceCommand = new RelayCommand(DeleteCurrent, () => Current != null);
        RestoreCommand = new RelayCommand(p => Restore((TrashItemViewModel)p!));
        PurgeCommand = new RelayCommand(p => Purge((TrashItemViewModel)p!));
        DismissToastCommand = new RelayCommand(() => Toast.Hide());
        RefreshCommand = new RelayCommand(() => { if (_selected != null) _services.Coordinator.ValidateSpace(_selected.Id, ValidationPriority.High, true); });

        // The handler is posted through Ui.Post because OnResourceUpdated touches bound items,
        // which must change on the UI thread.
        _services.Coordinator.ResourceUpdated += r => _services.Ui.Post(() => OnResourceUpdated(r));
    }

    public ToastViewModel Toast { get; }
    public bool IsSearchOpen => !string.IsNullOrWhiteSpace(_searchText);
    public bool HasSearchResults => SearchResults.Count > 0;
    public bool ShowNoResults => IsSearchOpen && !HasSearchResults;
    public bool ShowSearchPopup => IsSearchOpen && _windowActive;

    private SearchResultViewModel? _selectedResult;
    public SearchResultViewModel? SelectedSearchResult
    {
        get => _selectedResult;
        set => Set(ref _selectedResult, value);
    }

    public void MoveSearchSelection(int delta)
    {
        if (SearchResults.Count == 0) return;
        // With nothing selected, i is -1, so a delta of +1 selects index 0. The clamp holds the
        // selection at the ends: with 3 results, index 2 plus 1 stays at 2.
        int i = _selectedResult == null ? -1 : SearchResults.IndexOf(_selectedResult);
        SelectedSearchResult = SearchResults[Math.Clamp(i + delta, 0, SearchResults.Count - 1)];
    }

    public void OpenSelectedSearchResult()
    {
        // Falls back to the first result when nothing is selected. Nothing happens when the list
        // is empty.
        var r = _selectedResult ?? SearchResults.FirstOrDefault();
        if (r != null) OpenSearchResult(r);
    }
    public string SearchScopeLabel => _searchThisSpace ? "This Space" : "All Spaces";
    public string SearchScopeName => _searchThisSpace ? "Searching this Space. Switch to all Spaces" : "Searching all Spaces. Switch to this Space";
    public string NoResultsText => $"No matches for “{_searchText.Trim()}”" + (_searchThisSpace ? " in this Space." : ".");

    public string SearchText
    {
        get => _searchText;
        set
        {
            if (Set(ref _searchText, value))
            {
                Raise(nameof(IsSearchOpen));
                Raise(nameof(ShowSearchPopup));
                Raise(nameof(NoResultsText));
                // The task is not awaited. Overlapping calls are settled by the sequence check
                // inside SearchAsync.
                _ = SearchAsync();
            }
        }
    }

    public bool SearchThisSpace
    {
        get => _searchThisSpace;
        private set
        {
            if (Set(ref _searchThisSpace, value))
            {
                Raise(nameof(SearchScopeLabel));
                Raise(nameof(SearchScopeName));
                Raise(nameof(NoResultsText));
                // A scope change reruns the current query under the new scope.
                _ = SearchAsync();
            }
        }
    }

    public ICommand ToggleSearchScopeCommand => new RelayCommand(() => SearchThisSpace = !SearchThisSpace);

    public event Action? FocusSearchRequested;
    public ICommand FocusSearchCommand => new RelayCommand(() => FocusSearchRequested?.Invoke());
    public ICommand ClearSearchCommand => new RelayCommand(() => SearchText = "");

    public void OpenSpace(Guid spaceId, Guid? resourceId = null)
    {
        var item = _all.FirstOrDefault(x => x.Id == spaceId);
        if (item == null) return;
        // Clears the filter first, so the target space is not hidden from the visible list.
        FilterText = "";
        SelectedSpace = item;
        // The rest runs only when a resource id was given and selecting the space produced a
        // current view. A Url resource switches to Links, and any other kind, including a resource
        // the store cannot find, switches to Files, so the highlighted row is in view.
        if (_current == null || resourceId is not { } rid) return;
        _current.SelectedFilter = _services.Store.GetResource(rid)?.Kind == ResourceKind.Url ? SpaceFilter.Links : SpaceFilter.Files;
        _current.Highlight(rid);
    }

    public void MoveSpace(SpaceListItemViewModel dragged, SpaceListItemViewModel target)
    {
        int from = _all.IndexOf(dragged);
        int to = _all.IndexOf(target);
        // Both indices refer to _all, and removing then inserting at the target's index puts the
        // dragged item where the target was. For example, dragging A onto C in [A,B,C] gives from
        // 0 and to 2, then [B,C] after removal, then [B,C,A]. The whole id list is saved before
        // the refresh re-sorts.
        if (from < 0 || to < 0 || from == to) return;
        _all.RemoveAt(from);
        _all.Insert(to, dragged);
        _services.Store.SetSpaceOrder(_all.Select(x => x.Id).ToList());
        RefreshSpaces(keepSelection: true);
    }

    public ICommand OpenSettingsCommand => new RelayCommand(() =>
    {
        var settings = new SettingsViewModel(_services);
        // A licence change re-reads the lock state, and an import reloads the space list while
        // keeping the selection.
        settings.LicenseChanged += () => { RefreshLicense(); Raise(nameof(IsLocked)); };
        settings.Imported += () => RefreshSpaces(keepSelection: true);
        _services.Dialogs.ShowSettings(settings);
    });

    public ICommand OpenSearchResultCommand => new RelayCommand(p => OpenSearchResult((SearchResultViewModel)p!));

    private async Task SearchAsync()
    {
        var seq = ++_searchSeq;
        var query = _searchText;
        // The search is scoped to the selected space only when "this Space" is chosen and a space
        // is selected; otherwise the scope is null.
        Guid? scope = _searchThisSpace ? _selected?.Id : null;
        // A blank query skips the store and gives no hits, which clears the results. Other queries
        // run on the thread pool and are capped at 40 hits.
        var hits = string.IsNullOrWhiteSpace(query) ? Array.Empty<SearchHit>() : await Task.Run(() => _services.Store.Search(query, scope, 40));
        // Drops the results when a newer search started while this one was running.
        if (seq != _searchSeq) return;
        _services.Ui.Post(() =>
        {
            SearchResults.Clear();
            foreach (var hit in hits)
            {
                // The space name shown on each hit comes from _all. It is empty when that space is
                // not in the list.
                var space = _all.FirstOrDefault(x => x.Id == hit.SpaceId)?.Name ?? "";
                SearchResults.Add(new SearchResultViewModel(hit, space));
            }
            // Preselects the first hit, so OpenSelectedSearchResult opens it without keyboard
            // navigation.
            SelectedSearchResult = SearchResults.FirstOrDefault();
            Raise(nameof(HasSearchResults)); Raise(nameof(ShowNoResults)); Raise(nameof(IsSearchOpen)); Raise(nameof(ShowSearchPopup));
        });
    }

    private void OpenSearchResult(SearchResultViewModel result)
    {
        var item = _all.FirstOrDefault(x => x.Id == result.Hit.SpaceId);
        if (item == null) return;
        FilterText = "";
        SelectedSpace = item;
        if (_current != null)
        {
            // Snippet hits show Snippets. A resource hit whose stored resource is a Url shows
            // Links. Every other case falls back to Files.
            _current.SelectedFilter = result.Hit.Kind == SearchEntityKind.Snippet ? SpaceFilter.Snippets
                : result.Hit.Kind == SearchEntityKind.Resource && result.Hit.ResourceId is { } hitResource
                  && _services.Store.GetResource(hitResource)?.Kind == ResourceKind.Url ? SpaceFilter.Links : SpaceFilter.Files;
            if (result.Hit.ResourceId is { } rid) _current.Highlight(rid);
            if (result.Hit.SnippetId is { } sid) _current.HighlightSnippet(sid);
        }
        // Clearing the text closes the popup and starts a blank search, which empties the result
        // list.
        SearchText = "";
    }

    public bool HasTrash => TrashItems.Count > 0;
    public bool HasSpaces => _all.Count > 0;
    public bool ShowEmptyState => _all.Count == 0;

    public ICommand NewSpaceCommand { get; }
    public RelayCommand RenameSpaceCommand { get; }
    public RelayCommand MarkerCommand { get; }
    public RelayCommand DeleteSpaceCommand { get; }
    public ICommand RestoreCommand { get; }
    public ICommand PurgeCommand { get; }
    public ICommand DismissToastCommand { get; }
    public ICommand RefreshCommand { get; }

    public string FilterText
    {
        get => _filterText;
        set { if (Set(ref _filterText, value)) RebuildVisible(); }
    }

    public SpaceListItemViewModel? SelectedSpace
    {
        get => _selected;
        set
        {
            // Ignores a repeated selection and any null pushed while RebuildVisible is reordering.
            // Without this, a brief gap in the list would drop the open space and rebuild its
            // view.
            if (ReferenceEquals(_selected, value)) return;
            if (value == null && _syncingList) return;
            Set(ref _selected, value);
            // Every change of selection builds a new SpaceViewModel, and the old one is no longer
            // referenced from here.
            _current = value == null ? null : new SpaceViewModel(value.Space, _services, this);
            Raise(nameof(Current));
            RenameSpaceCommand.RaiseCanExecuteChanged();
            MarkerCommand.RaiseCanExecuteChanged();
            DeleteSpaceCommand.RaiseCanExecuteChanged();
            // Saves the space as the last opened one in the settings and asks for high-priority
            // validation. RefreshCommand makes the same call but passes true instead of false.
            if (value != null) { _services.Settings.LastSpaceId = value.Id.ToString(); _services.SettingsStore.Save(_services.Settings); _services.Coordinator.ValidateSpace(value.Id, ValidationPriority.High, false); }
        }
    }

    public SpaceViewModel? Current => _current;

    public void Initialize()
    {
        // Expired deleted spaces are purged before the list loads. _locked is set at the end, so
        // the first RefreshLicense reports only real changes.
        _services.Store.PurgeExpiredSpaces(_services.Time.GetUtcNow() - TrashRetention);
        RefreshSpaces(keepSelection: false);
        // Falls back to the first space when the saved id does not parse or that space no longer
        // exists. It is null when there are no spaces.
        var last = Guid.TryParse(_services.Settings.LastSpaceId, out var id) ? _all.FirstOrDefault(x => x.Id == id) : null;
        SelectedSpace = last ?? _all.FirstOrDefault();
        _locked = IsLocked;
    }

    // Background validation on startup.
    public void StartBackgroundValidation() => _services.Coordinator.ValidateAll(ValidationPriority.Low, false);

    private DateTimeOffset _lastActivationCheck = DateTimeOffset.MinValue;

    // Reactivation: the *non-AVAILABLE* resources only, briefly debounced so
    // alt-tabbing rapidly doesn't spam.
    public void OnWindowActivated()
    {
        RefreshLicense();
        var now = _services.Time.GetUtcNow();
        // The licence is rechecked on every activation, but validation runs at most once every 30
        // seconds.
        if (now - _lastActivationCheck < TimeSpan.FromSeconds(30)) return;
        _lastActivationCheck = now;
        _services.Coordinator.ValidateNonAvailable(ValidationPriority.Low);
        // And the open Space's everything, less eagerly than a manual refresh.
        if (_selected != null) _services.Coordinator.ValidateSpace(_selected.Id, ValidationPriority.Low, false);
    }

    public void OnClosing()
    {
        // Flushes pending saves and takes a licence checkpoint before the window closes. The
        // checkpoint is skipped when there is no licence service.
        _services.Saver.FlushAll();
        _services.License?.Checkpoint();
    }

    private bool _locked;
    private bool _syncingList;

    /// <summary>
    /// Not locked when no licence service is present.
    /// </summary>
    public bool IsLocked => _services.License is { } l && !l.Current.IsUnlocked;
    public bool CanBuy => !string.IsNullOrWhiteSpace(_services.License?.PurchaseUrl);
    public string LockedHint => CanBuy ? "" : "Purchasing isn't set up in this build yet.";

    public ICommand BuyCommand => new RelayCommand(() =>
    {
        if (_services.License?.PurchaseUrl is { } url) _services.Launcher.OpenUrl(url);
    }, () => CanBuy);

    public void RefreshLicense()
    {
        if (_services.License == null) return;
        // IsLocked is raised only when the lock state actually flips across the checkpoint.
        var was = _locked;
        _services.License.Checkpoint();
        _locked = IsLocked;
        if (was != _locked) Raise(nameof(IsLocked));
    }

    public void RefreshSpaces(bool keepSelection)
    {
        // The id to keep is captured before _all is changed.
        var keepId = keepSelection ? _selected?.Id : null;

        var active = _services.Store.ListActiveSpaces();
        foreach (var summary in active)
        {
            // An existing item is updated in place rather than replaced, so references held by
            // VisibleSpaces and _selected stay valid.
            var existing = _all.FirstOrDefault(x => x.Id == summary.Space.Id);
            if (existing == null) _all.Add(new SpaceListItemViewModel(summary));
            else existing.Update(summary);
        }
        var activeIds = active.Select(a => a.Space.Id).ToHashSet();
        _all.RemoveAll(x => !activeIds.Contains(x.Id));
        // Sorts by SortOrder, and breaks ties by name, ignoring case under the current culture.
        _all.Sort((a, b) => a.Space.SortOrder == b.Space.SortOrder
            ? string.Compare(a.Name, b.Name, StringComparison.CurrentCultureIgnoreCase)
            : a.Space.SortOrder.CompareTo(b.Space.SortOrder));

        RebuildVisible();

        TrashItems.Clear();
        foreach (var s in _services.Store.ListDeletedSpaces()) TrashItems.Add(new TrashItemViewModel(s, _services.Time));
        Raise(nameof(HasTrash)); Raise(nameof(HasSpaces)); Raise(nameof(ShowEmptyState));

        RefreshAttention();

        // If the selected space is no longer active, selection moves to the first space, or to
        // null when none are left.
        if (keepId is { } kept && _selected != null && _all.All(x => x.Id != kept))
            SelectedSpace = _all.FirstOrDefault();
        else if (_selected != null && !_all.Contains(_selected))
            SelectedSpace = _all.FirstOrDefault();
    }

    private void RebuildVisible()
    {
        var filter = _filterText.Trim();
        var next = _all.Where(x => filter.Length == 0 || x.Name.Contains(filter, StringComparison.CurrentCultureIgnoreCase)).ToList();

        // Reorder in place so that an unchanged order causes no UI churn.
        // Suppress the list-synced setter while this loop momentarily has
        // nothing selected.
        _syncingList = true;
        try
        {
            // Removes items from the end so the indices still to be checked stay valid.
            for (int i = VisibleSpaces.Count - 1; i >= 0; i--)
                if (!next.Contains(VisibleSpaces[i])) VisibleSpaces.RemoveAt(i);
            for (int i = 0; i < next.Count; i++)
            {
                // Moves only out-of-place items. For example, visible [A,B,C] against next
                // [B,A,C]: at i=0, B is found at index 1, so Move(1,0) gives [B,A,C], and i=1 and
                // i=2 already match. An unchanged order makes no collection changes.
                if (i < VisibleSpaces.Count && ReferenceEquals(VisibleSpaces[i], next[i])) continue;
                int existing = VisibleSpaces.IndexOf(next[i]);
                if (existing >= 0) VisibleSpaces.Move(existing, i);
                else VisibleSpaces.Insert(i, next[i]);
            }
        }
        finally { _syncingList = false; }

        Raise(nameof(SelectedSpace)); // re-selects even if it momentarily left the collection
    }

    private void OnResourceUpdated(Resource resource)
    {
        // Only the open space's view receives the update, but the attention flags are recounted
        // for every space.
        _current?.ApplyUpdate(resource);
        RefreshAttention();
    }

    // Recounted after every update and space change.
    public void RefreshAttention()
    {
        // Only whether a space id is present among the keys matters. The count values are not
        // read.
        var counts = _services.Store.CountNeedingAttentionBySpace();
        foreach (var space in _all) space.SetAttention(counts.ContainsKey(space.Id));
    }

    public TimeSpan VolumeChangeDebounce { get; set; } = TimeSpan.FromMilliseconds(800);
    private CancellationTokenSource? _volumeCts;

    public void OnVolumesChanged()
    {
        // Many devices arrive within a second of each other (USB hubs, docks,
        // boot). One validation pass after the volume set stops churning.
        _volumeCts?.Cancel();
        // Each call cancels the pending delay and starts a new one, so a burst of calls leads to
        // one coordinator call. With an 800 ms debounce, events at 0, 300 and 500 ms fire once, at
        // about 1300 ms. The continuation runs on the thread pool.
        var cts = _volumeCts = new CancellationTokenSource();
        _ = Task.Delay(VolumeChangeDebounce, cts.Token).ContinueWith(t =>
        {
            if (!t.IsCanceled) _services.Coordinator.OnVolumesChanged();
        }, TaskScheduler.Default);
    }

    private void NewSpace()
    {
        var name = _services.Dialogs.PromptText("New Space", "Name your Space", "", "Create");
        // A cancelled prompt or a blank name creates nothing.
        if (string.IsNullOrWhiteSpace(name)) return;
        try
        {
            var created = _services.Store.CreateSpace(name, null, null);
            RefreshSpaces(keepSelection: true);
            // Selects the new space and clears the filter, so it is visible in the list.
            SelectedSpace = _all.FirstOrDefault(x => x.Id == created.Id);
            FilterText = "";
        }
        catch (DuplicateSpaceNameException)
        {
            // A duplicate name shows a message instead of creating the space, and the selection is
            // left unchanged.
            _services.Dialogs.ShowMessage("Name already used", $"You already have a Space called “{name.Trim()}”.");
        }
    }

    private void RenameCurrent()
    {
        if (Current == null) return;
        var name = _services.Dialogs.PromptText("Rename Space", "Space name", Current.Name, "Rename");
        // Nothing is saved when the trimmed name equals the current one.
        if (string.IsNullOrWhiteSpace(name) || name.Trim() == Current.Name) return;
        try
        {
            _services.Store.RenameSpace(Current.Id, name);
            RefreshSpaces(keepSelection: true);
            Current.Reload();
        }
        catch (DuplicateSpaceNameException)
        {
            _services.Dialogs.ShowMessage("Name already used", $"You already have a Space called “{name.Trim()}”.");
        }
    }

    private void ChangeMarker()
    {
        if (Current == null) return;
        var marker = _services.Dialogs.PickMarker(Current.Space.Color, Current.Space.Icon);
        // A cancelled picker returns null. Item1 and Item2 carry the chosen colour and icon.
        if (marker is not { } picked) return;
        _services.Store.SetSpaceMarker(Current.Id, picked.Item1, picked.Item2);
        RefreshSpaces(keepSelection: true);
        Current.Reload();
    }

    private void DeleteCurrent()
    {
        if (Current == null) return;
        var id = Current.Id;
        var name = Current.Name;
        // The space is only soft-deleted. The toast's undo restores it, refreshes the list and
        // reselects it.
        _services.Store.SoftDeleteSpace(id);
        RefreshSpaces(keepSelection: false);
        SelectedSpace = _all.FirstOrDefault();
        ShowToast($"“{name}” moved to Recently deleted. Your files and folders were not touched.", () =>
        {
            _services.Store.RestoreSpace(id);
            RefreshSpaces(keepSelection: false);
            SelectedSpace = _all.FirstOrDefault(x => x.Id == id);
        });
    }

    private void Restore(TrashItemViewModel item)
    {
        var restoredName = _services.Store.RestoreSpace(item.Id);
        RefreshSpaces(keepSelection: false);
        SelectedSpace = _all.FirstOrDefault(x => x.Id == item.Id);
        // The store can return a different name from the one shown in the trash, and the toast
        // message changes when it does.
        ShowToast(restoredName == item.Name ? $"“{restoredName}” restored" : $"Restored as “{restoredName}” (the name was in use)");
    }

    private void Purge(TrashItemViewModel item)
    {
        // Purging needs an explicit confirmation. After purging, the list and trash are rebuilt
        // and the selection is kept.
        if (!_services.Dialogs.Confirm("Delete forever?",
                $"“{item.Name}” and its notes and links will be removed permanently.\n\nYour files and folders are never touched.",
                "Delete forever")) return;
        _services.Store.PurgeSpace(item.Id);
        RefreshSpaces(keepSelection: true);
    }

    public Task DropOnSpaceAsync(SpaceListItemViewModel target, IncomingItems items)
    {
        // Dropping onto a space other than the open one goes through a temporary view built for
        // that space.
        if (!ReferenceEquals(target, _selected) || _current == null)
            return new SpaceViewModel(target.Space, _services, this).AddIncomingAsync(items, null);
        return _current.AddIncomingAsync(items, null);
    }

    public SpaceDropOutcome AddResourceToSpace(ResourceRowViewModel row, SpaceListItemViewModel target)
    {
        // A drop is refused when no space is open or the target is the open space, the same rule
        // CanDropResourceOn applies.
        if (_current == null || target.Id == _current.Id) return SpaceDropOutcome.NotAllowed;
        if (_services.Store.SpacesContaining(row.ResourceId).Contains(target.Id))
        {
            ShowToast($"Already in {target.Name}");
            return SpaceDropOutcome.AlreadyThere;
        }
        _services.Resources.AddToSpace(target.Id, row.ResourceId);
        _current.Reload();
        RefreshSpaces(keepSelection: true);
        ShowToast($"Added to {target.Name}");
        return SpaceDropOutcome.Added;
    }

    public bool CanDropResourceOn(SpaceListItemViewModel target) => _current != null && target.Id != _current.Id;

    public void ShowToast(string message, Action? undo = null)
    {
        // Cancels the previous toast's hide timer, so it cannot close this newer toast early. The
        // undo command hides the toast before running the undo action.
        _toastCts?.Cancel();
        var cts = _toastCts = new CancellationTokenSource();
        ICommand? command = undo == null ? null : new RelayCommand(() => { Toast.Hide(); undo(); });
        _services.Ui.Post(() => Toast.Show(message, command));
        _ = Task.Delay(ToastLifetime, cts.Token).ContinueWith(t =>
        {
            if (!t.IsCanceled) _services.Ui.Post(Toast.Hide);
        }, TaskScheduler.Default);
    }
}
