using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

namespace AlbeNor.App.Views;

/// <summary>
/// Reusable drag-to-reorder for a ListBox whose items carry a model in DataContext —
/// the same gesture for spaces, snippets, links and files.
///
/// Press on a row and move past the system drag distance to start dragging; on drop
/// the dragged item and the item under the pointer are handed to the caller.
///
/// The caller owns the data: onMove(a, b) should move a to b's position. Each list
/// drags on its own data format, so only a list with that format accepts the drop.
/// </summary>
public sealed class DragReorder
{
    /// <summary>
    /// Each list gets its own format string, so a row dragged from one list is ignored by DragOver
    /// and Drop on every other list.
    /// </summary>
    public const string SpaceFormat = "AlbeNor.Reorder.Space";
    public const string SnippetFormat = "AlbeNor.Reorder.Snippet";
    public const string LinkFormat = "AlbeNor.Reorder.Link";
    public const string FileFormat = "AlbeNor.Reorder.File";

    private readonly ListBox _list;
    private readonly string _format;
    private readonly Action<object, object> _onMove;
    private Point _start;
    private object? _pressed;
    private Adorner? _indicator;
    private AdornerLayer? _indicatorLayer;
    private readonly Func<bool> _enabled;

    private DragReorder(ListBox list, string format, Action<object, object> onMove, Func<bool> enabled)
    {
        _list = list;
        _format = format;
        _onMove = onMove;
        _enabled = enabled;
    }

    /// <summary>Returning false from enabled refuses the drop while something else
    /// owns the list — a search filter, for instance, or a rename box being typed in.</summary>
    public static void Attach(ListBox list, string format, Action<object, object> onMove,
                              Func<bool>? enabled = null, bool alsoLink = false)
    {
        // A null enabled means the drop is always accepted.
        var drag = new DragReorder(list, format, onMove, enabled ?? (() => true))
        {
            // The Link effect is only offered to DoDragDrop when alsoLink is set; DragOver still
            // answers Move on this list.
            _allowed = alsoLink ? DragDropEffects.Move | DragDropEffects.Link : DragDropEffects.Move,
        };
        list.AllowDrop = true;
        list.PreviewMouseLeftButtonDown += drag.OnDown;
        list.PreviewMouseMove += drag.OnMove;
        // Releasing without moving past the drag distance disarms the press, so a later move with
        // the button up cannot start a drag.
        list.PreviewMouseLeftButtonUp += (_, _) => drag._pressed = null;
        list.DragOver += drag.OnDragOver;
        list.DragLeave += (_, _) => drag.ClearIndicator();
        list.Drop += drag.OnDrop;
    }

    private DragDropEffects _allowed = DragDropEffects.Move;

    private void OnDown(object sender, MouseButtonEventArgs e)
    {
        _pressed = null;
        // A press that lands on a button, text box or scroll bar within the row is that
        // control's press, not the start of a reorder — it must never arm the drag.
        // Only a press on the row's own face may drag.
        if (e.OriginalSource is not DependencyObject source || IsInsideButton(source)) return;
        // A press outside any row leaves _pressed null, and OnMove then never starts a drag.
        _pressed = ItemUnder(source)?.DataContext;
        // The position is relative to the window root (null), the same frame OnMove measures in,
        // so the distance check compares like with like.
        _start = e.GetPosition(null);
    }

    private void OnMove(object sender, MouseEventArgs e)
    {
        if (_pressed is null || e.LeftButton != MouseButtonState.Pressed) return;
        var p = e.GetPosition(null);
        // The drag starts only when both axes are under the threshold fails, i.e. a move past the
        // distance on either axis is enough.
        if (Math.Abs(p.X - _start.X) < SystemParameters.MinimumHorizontalDragDistance
            && Math.Abs(p.Y - _start.Y) < SystemParameters.MinimumVerticalDragDistance) return;

        var item = _pressed;
        _pressed = null; // one gesture, one drag
        try
        {
            // DoDragDrop blocks until the drop finishes or is cancelled, so the finally clears any
            // line left behind by a cancelled drag.
            DragDrop.DoDragDrop(_list, new DataObject(_format, item), _allowed);
        }
        finally
        {
            ClearIndicator();
        }
    }

    private void OnDragOver(object sender, DragEventArgs e)
    {
        // Data in another list's format is left unhandled, so that list's own handlers or a parent
        // can deal with it.
        if (!e.Data.GetDataPresent(_format)) return;
        e.Handled = true;
        AutoScroll(e);
        // Scrolling still runs while disabled, but the drop is refused and no line is shown.
        if (!_enabled())
        {
            e.Effects = DragDropEffects.None;
            ClearIndicator();
            return;
        }
        e.Effects = DragDropEffects.Move;
        ShowIndicator(e);
    }

    private void ShowIndicator(DragEventArgs e)
    {
        var source = e.Data.GetData(_format);
        var target = e.OriginalSource is DependencyObject over ? ItemUnder(over) : null;
        // IndexOf gives -1 for an item not in this list, which hides the line just as a missing
        // target does.
        var from = source is null ? -1 : _list.Items.IndexOf(source);
        var to = target is null ? -1 : _list.Items.IndexOf(target.DataContext);
        if (target is null || from < 0 || to < 0 || from == to)
        {
            ClearIndicator();
            return;
        }
        // Moving down (for example from 2 to 5) lands after row 5, so the line sits at its bottom;
        // moving up lands before the target, so it sits at its top.
        var atBottom = from < to; // dropping below the target puts you after it
        // The same row and the same edge keep the existing adorner, so it is not rebuilt on every
        // DragOver event.
        if (_indicator is InsertionLineAdorner line && line.AdornedElement == target
            && line.AtBottom == atBottom) return;
        ClearIndicator();
        var layer = AdornerLayer.GetAdornerLayer(target);
        // A row with no adorner layer above it gets no line; the drop still works.
        if (layer is null) return;
        _indicator = new InsertionLineAdorner(target, atBottom);
        _indicatorLayer = layer;
        layer.Add(_indicator);
    }

    private void ClearIndicator()
    {
        // The adorner is removed from the layer it was added to, since the target row may have
        // changed since.
        if (_indicator is not null) _indicatorLayer?.Remove(_indicator);
        _indicator = null;
        _indicatorLayer = null;
    }

    /// <summary>Dragging near the top or bottom edge of the list scrolls it, so a
    /// drop can reach rows that are not on screen.</summary>
    private void AutoScroll(DragEventArgs e)
    {
        var viewer = FindScrollViewer(_list);
        if (viewer is null) return;
        var y = e.GetPosition(_list).Y;
        const double margin = 24;
        // Each DragOver within 24 px of an edge moves the offset by one unit, so scrolling speed
        // follows how often DragOver fires.
        if (y < margin) viewer.ScrollToVerticalOffset(viewer.VerticalOffset - 1);
        else if (y > _list.ActualHeight - margin) viewer.ScrollToVerticalOffset(viewer.VerticalOffset + 1);
    }

    private static ScrollViewer? FindScrollViewer(DependencyObject node)
    {
        if (node is ScrollViewer viewer) return viewer;
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(node); i++)
        {
            var found = FindScrollViewer(VisualTreeHelper.GetChild(node, i));
            if (found is not null) return found;
        }
        return null;
    }

    private void OnDrop(object sender, DragEventArgs e)
    {
        if (!e.Data.GetDataPresent(_format)) return;
        e.Handled = true; // consumed by the list, or it leaks up to the panel
        ClearIndicator();

        var source = e.Data.GetData(_format);
        var target = e.OriginalSource is DependencyObject over ? ItemUnder(over)?.DataContext : null;
        // Dropping on the dragged row itself or between rows calls nothing.
        if (source is not null && target is not null && source != target) _onMove(source, target);
    }

    private static ListBoxItem? ItemUnder(DependencyObject? node)
    {
        while (node is not null and not ListBoxItem)
        {
            // Content elements such as a Run are not Visuals and have no visual parent, so the
            // walk switches to the logical tree for them.
            node = node is Visual or System.Windows.Media.Media3D.Visual3D
                ? VisualTreeHelper.GetParent(node) : LogicalTreeHelper.GetParent(node);
        }
        return node as ListBoxItem;
    }

    private static bool IsInsideButton(DependencyObject node)
    {
        // The walk stops at the row, so controls outside it, such as the list's own scroll bar,
        // are never counted.
        while (node is not null and not ListBoxItem)
        {
            if (node is System.Windows.Controls.Primitives.ButtonBase
                or System.Windows.Controls.Primitives.TextBoxBase
                or System.Windows.Controls.Primitives.ScrollBar) return true;
            node = node is Visual or System.Windows.Media.Media3D.Visual3D
                ? VisualTreeHelper.GetParent(node) : LogicalTreeHelper.GetParent(node);
        }
        return false;
    }

    /// <summary>Draws an accent line with a dot along the top or bottom edge of the
    /// target row, marking where the dragged row will land.</summary>
    private sealed class InsertionLineAdorner : Adorner
    {
        public InsertionLineAdorner(UIElement adorned, bool atBottom) : base(adorned)
        {
            AtBottom = atBottom;
        }

        public bool AtBottom { get; }

        protected override void OnRender(DrawingContext context)
        {
            // SteelBlue is used when no AccentBrush resource exists.
            var accent = Application.Current.TryFindResource("AccentBrush") as Brush
                         ?? Brushes.SteelBlue;
            // The line is inset 1 px from the edge so the 2 px pen is not clipped by the row
            // bounds.
            var y = AtBottom ? ActualHeight - 1 : 1;
            // Math.Max keeps the end point from falling left of the start on a row narrower than 8
            // px.
            context.DrawLine(new Pen(accent, 2), new Point(4, y),
                new Point(Math.Max(4, ActualWidth - 4), y));
            context.DrawEllipse(accent, null, new Point(4, y), 3, 3);
        }
    }
}
