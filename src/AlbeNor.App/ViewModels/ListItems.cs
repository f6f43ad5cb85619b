/*
 * Row objects bound by the app's lists: space rows that can be refreshed from a new summary and
 * carry an attention flag, deleted-space rows that count down to permanent removal, read-only
 * search result rows, and the undo toast state. The changeable ones notify bindings through
 * ObservableObject's Raise and Set. The search row is a plain class, since nothing in it changes
 * after construction.
 */
using System.Windows.Input;
using AlbeNor.App.Mvvm;
using AlbeNor.Core.Domain;

namespace AlbeNor.App.ViewModels;

// Row models for the lists. A space row can be updated in place when its
// summary changes.

public sealed class SpaceListItemViewModel : ObservableObject
{
    public SpaceListItemViewModel(SpaceSummary summary)
    {
        Space = summary.Space;
        Count = summary.ItemCount;
    }

    public Space Space { get; private set; }
    public int Count { get; private set; }
    public Guid Id => Space.Id;
    public string Name => Space.Name;
    public string ColorHex => Theme.SpaceMarkers.HexFor(Space.Color);
    public string Glyph => Theme.SpaceMarkers.GlyphFor(Space.Icon);

    /// <summary>
    /// Starts false and is left untouched by Update, so a refreshed row keeps its flag; only
    /// SetAttention changes it.
    /// </summary>
    public bool NeedsAttention { get; private set; }
    /// <summary>
    /// Pluralises by count, e.g. 1 gives "Work, 1 item" and 0 gives "Work, 0 items".
    /// </summary>
    public override string ToString() => $"{Name}, {Count} item{(Count == 1 ? "" : "s")}";

    /// <summary>
    /// Name, ColorHex and Glyph are raised as well, because they are computed from Space and have
    /// no setters of their own to notify.
    /// </summary>
    public void Update(SpaceSummary s)
    {
        Space = s.Space;
        Count = s.ItemCount;
        Raise(nameof(Space));
        Raise(nameof(Count));
        Raise(nameof(Name));
        Raise(nameof(ColorHex));
        Raise(nameof(Glyph));
    }

    /// <summary>
    /// Notifies only on an actual change, so repeating the same value causes no binding refresh.
    /// </summary>
    public void SetAttention(bool value)
    {
        if (NeedsAttention != value) { NeedsAttention = value; Raise(nameof(NeedsAttention)); }
    }
}

public sealed class TrashItemViewModel : ObservableObject
{
    private readonly SpaceSummary _summary;
    /// <summary>
    /// Read on every access to Detail, so the countdown is recomputed each time, though no change
    /// notification is raised.
    /// </summary>
    private readonly TimeProvider _time;

    public TrashItemViewModel(SpaceSummary summary, TimeProvider time)
    {
        _summary = summary;
        _time = time;
        Space = _summary.Space;
    }

    public Space Space { get; }
    public Guid Id => Space.Id;
    public string Name => Space.Name;
    // e.g. “2 items · removed permanently in 29 days”.
    public string Detail
    {
        get
        {
            // The int cast truncates elapsed days before subtracting from 30, clamped at zero: 0.9
            // days gives 30, 29.5 gives 1, 40 gives 0. DeletedUtc must be set, because .Value
            // throws otherwise.
            int left = Math.Max(0, 30 - (int)(_time.GetUtcNow() - Space.DeletedUtc!.Value).TotalDays);
            return $"{_summary.ItemCount} item{(_summary.ItemCount == 1 ? "" : "s")} · removed permanently in {left} day{(left == 1 ? "" : "s")}";
        }
    }
    public override string ToString() => Name + ", " + Detail;
}

public sealed class SearchResultViewModel
{
    public SearchResultViewModel(SearchHit hit, string spaceName)
    {
        Hit = hit;
        SpaceName = spaceName;
        // Segments are parsed once from the raw snippet with its markers intact, while Detail
        // strips the markers on every read.
        DetailSegments = Views.HighlightedText.Parse(hit.Snippet);
    }

    public SearchHit Hit { get; }
    public string SpaceName { get; }
    /// <summary>
    /// A null, empty or whitespace title falls back to "Snippet" whatever the hit kind.
    /// </summary>
    public string Title => string.IsNullOrWhiteSpace(Hit.Title) ? "Snippet" : Hit.Title!;
    // Plain-text snippet with the [ ] match markers stripped; DetailSegments
    // carries the highlighted spans.
    public string Detail => Hit.Snippet.Replace("[", "").Replace("]", "");
    public IReadOnlyList<Views.TextSegment> DetailSegments { get; }
    public override string ToString() => $"{KindLabel}: {Title}, in {SpaceName}";
    /// <summary>
    /// Any kind other than Space or Snippet is labelled Item, and Glyph below follows the same
    /// three-way split.
    /// </summary>
    public string KindLabel => Hit.Kind switch { SearchEntityKind.Space => "Space", SearchEntityKind.Snippet => "Snippet", _ => "Item" };
    public string Glyph => Hit.Kind switch { SearchEntityKind.Space => "\uE8B7", SearchEntityKind.Snippet => "\uE943", _ => "\uE8A5" };
}

// The undo toast.
public sealed class ToastViewModel : ObservableObject
{
    private string _message = "";
    private bool _visible;
    private ICommand? _undo;

    public string Message { get => _message; private set => Set(ref _message, value); }
    public bool IsVisible { get => _visible; private set => Set(ref _visible, value); }
    public bool HasUndo => _undo is not null;
    public ICommand? UndoCommand
    {
        get => _undo;
        // Set reports whether the command changed, and HasUndo is raised only then because it is
        // derived from _undo.
        private set { if (Set(ref _undo, value)) Raise(nameof(HasUndo)); }
    }

    /// <summary>
    /// Message and command are set before IsVisible, so the toast already holds its new content
    /// when it appears.
    /// </summary>
    public void Show(string message, ICommand? undo = null) { Message = message; UndoCommand = undo; IsVisible = true; }
    /// <summary>
    /// Message is kept as is, and clearing the command also turns HasUndo false.
    /// </summary>
    public void Hide() { IsVisible = false; UndoCommand = null; }
}
