/*
 * Drives the prompt shown when a file or folder can no longer be found. StartAsync runs the
 * candidate search off the UI thread under a cancellation token, then fills Candidates and toggles
 * IsSearching. Every user action (browse, use selection, remove, cancel) goes through Complete,
 * which cancels any search still running before raising Completed with a FindFileChoice.
 */
using System.Collections.ObjectModel;
using System.Threading;
using System.Windows.Input;
using AlbeNor.App.Mvvm;
using AlbeNor.Core.Abstractions;

namespace AlbeNor.App.ViewModels;

public sealed record FindFileRequest(string Name, string? LastKnownPath, bool IsFolder);

/// <summary>"Couldn't find…" — suggestions plus browse/search affordances.</summary>
public sealed class FindFileViewModel : ObservableObject
{
    private readonly FindFileRequest _request;
    private readonly ICandidateFinder _finder;
    private readonly Func<string?> _browse;
    /// <summary>
    /// Null until StartAsync runs, which is why Complete uses a null-conditional cancel.
    /// </summary>
    private CancellationTokenSource? _cts;
    private string? _selected;
    private bool _searching;

    public ObservableCollection<string> Candidates { get; } = new();

    public FindFileViewModel(FindFileRequest request, ICandidateFinder finder, Func<string?> browse)
    {
        _request = request;
        _finder = finder;
        _browse = browse;
        BrowseCommand = new RelayCommand(Browse);
        // Enabled only while a candidate is selected; the SelectedCandidate setter re-queries
        // this.
        UseSelectedCommand = new RelayCommand(UseSelected, () => _selected is not null);
        RemoveCommand = new RelayCommand(() => Complete(new FindFileChoice(FindFileAction.Remove)));
        CancelCommand = new RelayCommand(() => Complete(FindFileChoice.Cancelled));
    }

    public event Action<FindFileChoice>? Completed;

    public string Title => _request.IsFolder ? "Find Folder" : "Find File";
    public string Heading => $"We couldn’t find “{_request.Name}”";
    public string? LastKnown => _request.LastKnownPath;
    public string BrowseLabel => _request.IsFolder ? "Browse for the folder..." : "Browse for the file...";
    public string RemoveLabel => "Remove from this Space";
    public bool HasCandidates => Candidates.Count > 0;

    /// <summary>
    /// ShowNoSuggestions depends on _searching, so it is re-raised whenever the flag actually
    /// changes.
    /// </summary>
    public bool IsSearching { get => _searching; private set { if (Set(ref _searching, value)) Raise(nameof(ShowNoSuggestions)); } }
    /// <summary>
    /// Also true before StartAsync is called, since the list starts empty and no search is running.
    /// </summary>
    public bool ShowNoSuggestions => !_searching && Candidates.Count == 0;

    public string? SelectedCandidate
    {
        get => _selected;
        // The cast holds because the constructor always assigns a RelayCommand here.
        set { if (Set(ref _selected, value)) ((RelayCommand)UseSelectedCommand).RaiseCanExecuteChanged(); }
    }

    public ICommand BrowseCommand { get; }
    public ICommand UseSelectedCommand { get; }
    public ICommand RemoveCommand { get; }
    public ICommand CancelCommand { get; }

    public async Task StartAsync()
    {
        _cts = new CancellationTokenSource();
        IsSearching = true;
        try
        {
            var found = await Task.Run(() => _finder.Find(_request.LastKnownPath, _request.IsFolder, _cts.Token));
            // A choice made during the search cancels the token, so late results are dropped
            // rather than added to a finished prompt.
            if (_cts.IsCancellationRequested)
            {
                return;
            }

            foreach (var path in found)
            {
                Candidates.Add(path);
            }

            // HasCandidates is computed, so it needs a manual notification after the list changes.
            Raise(nameof(HasCandidates));
        }
        finally
        {
            // Runs even if Find throws, so the busy state clears; the exception still reaches the
            // caller.
            IsSearching = false;
        }
    }

    private void Browse()
    {
        var picked = _browse();
        // A null or blank result, such as a dismissed picker, leaves the prompt open without
        // completing.
        if (!string.IsNullOrWhiteSpace(picked))
        {
            Complete(new FindFileChoice(FindFileAction.Pick, picked));
        }
    }

    private void UseSelected()
    {
        if (_selected is not null)
        {
            Complete(new FindFileChoice(FindFileAction.Pick, _selected));
        }
    }

    private void Complete(FindFileChoice choice)
    {
        _cts?.Cancel();
        Completed?.Invoke(choice);
    }
}
