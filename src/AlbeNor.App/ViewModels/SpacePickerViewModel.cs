namespace AlbeNor.App.ViewModels;

using System.Collections.ObjectModel;
using System.Windows.Input;
using AlbeNor.App.Mvvm;
using AlbeNor.Core.Domain;

/// <summary>One row in the picker: a Space, or an explanation of why it can't be picked.</summary>
public sealed record SpaceChoice(Space Space, bool AlreadyHas)
{
    public string Name => Space.Name;

    public bool CanPick => !AlreadyHas;

    public string MembershipText => AlreadyHas ? "Already here" : "";
}

/// <summary>
/// "Move to Space..." — pick where a Cling should go instead. The picker just answers "which one?"
/// through <see cref="Completed"/>.
/// </summary>
public sealed class SpacePickerViewModel : ObservableObject
{
    private readonly List<SpaceChoice> _all;

    public event Action<Space?>? Completed;

    private string _filter = "";
    private SpaceChoice? _selected;

    public SpacePickerViewModel(IEnumerable<SpaceChoice> choices)
    {
        // Sorted once in current-culture case-insensitive order; the filter keeps this order.
        _all = [.. choices.OrderBy(c => c.Name, StringComparer.CurrentCultureIgnoreCase)];

        // Add is enabled only while a pickable row is selected.
        AddCommand = new RelayCommand(Add, () => _selected is { CanPick: true });
        // Cancel completes with null, so handlers must treat null as no choice.
        CancelCommand = new RelayCommand(() => Completed?.Invoke(null));

        Rebuild();
    }

    public ObservableCollection<SpaceChoice> Visible { get; } = [];

    public bool HasMatches => Visible.Count > 0;
    public bool ShowNoMatches => Visible.Count == 0;
    public string NoMatchesText => $"No Space matches “{_filter.Trim()}”.";

    public string FilterText
    {
        get => _filter;
        set
        {
            if (Set(ref _filter, value))
            {
                Rebuild();
                Raise(nameof(NoMatchesText));
            }
        }
    }

    public SpaceChoice? Selected
    {
        get => _selected;
        set
        {
            if (Set(ref _selected, value))
                ((RelayCommand)AddCommand).RaiseCanExecuteChanged();
        }
    }

    public ICommand AddCommand { get; }
    public ICommand CancelCommand { get; }

    /// <summary>Arrow keys: only spaces you can actually pick are stops; "already here" rows are flavour.</summary>
    public void MoveSelection(int delta)
    {
        var pickable = Visible.Where(c => c.CanPick).ToList();
        if (pickable.Count == 0)
            return;

        // With nothing selected, or the selection not pickable, the index is -1, so a delta of +1
        // lands on the first pickable row.
        var current = _selected is null ? -1 : pickable.IndexOf(_selected);
        // Clamping stops at either end instead of wrapping; Selected's setter refreshes
        // AddCommand.
        Selected = pickable[Math.Clamp(current + delta, 0, pickable.Count - 1)];
    }

    private void Rebuild()
    {
        // A blank or whitespace-only filter shows every Space.
        var filter = _filter.Trim();

        Visible.Clear();
        foreach (var choice in _all.Where(c =>
            filter.Length == 0 || c.Name.Contains(filter, StringComparison.CurrentCultureIgnoreCase)))
            Visible.Add(choice);

        // Keeps the current selection while it is still visible, otherwise falls back to the first
        // pickable row, or null when none is.
        Selected = _selected is not null && Visible.Contains(_selected)
            ? _selected
            : Visible.FirstOrDefault(c => c.CanPick);

        Raise(nameof(HasMatches));
        Raise(nameof(ShowNoMatches));
    }

    // "Already here" rows are inert (CanPick false): a click on one is just ignored.
    private void Add()
    {
        if (_selected is { CanPick: true } pick)
            Completed?.Invoke(pick.Space);
    }
}
