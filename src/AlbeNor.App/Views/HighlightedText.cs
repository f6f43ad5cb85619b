using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace AlbeNor.App.Views;

/// <summary>
/// FTS5 marks a search hit with [brackets]. This turns such text into inlines, so what
/// matched is drawn rather than stated: matched parts are set semibold in the primary
/// text colour.
/// </summary>
public sealed record TextSegment(string Text, bool Match);

public static class HighlightedText
{
    public static readonly DependencyProperty SegmentsProperty =
        DependencyProperty.RegisterAttached("Segments", typeof(IReadOnlyList<TextSegment>),
            typeof(HighlightedText), new PropertyMetadata(null, OnSegmentsChanged));

    public static IReadOnlyList<TextSegment>? GetSegments(DependencyObject d)
        => (IReadOnlyList<TextSegment>?)d.GetValue(SegmentsProperty);

    public static void SetSegments(DependencyObject d, IReadOnlyList<TextSegment>? value)
        => d.SetValue(SegmentsProperty, value);

    private static void OnSegmentsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not TextBlock text) return;
        text.Inlines.Clear();
        // A null or non-list value leaves the TextBlock empty after the clear.
        if (e.NewValue is not IReadOnlyList<TextSegment> segments) return;
        foreach (var segment in segments)
        {
            var run = new Run(segment.Text);
            if (segment.Match)
            {
                run.FontWeight = FontWeights.SemiBold;
                // A resource reference follows a theme switch; unmatched runs inherit the
                // TextBlock's foreground.
                run.SetResourceReference(TextElement.ForegroundProperty, "TextPrimary");
            }
            text.Inlines.Add(run);
        }
    }

    /// <summary>Splits at [ and ]. A stray bracket with no partner closes nothing and
    /// is kept as text, which is the sane reading of an unbalanced pair.</summary>
    public static IReadOnlyList<TextSegment> Parse(string snippet)
    {
        var segments = new List<TextSegment>();
        var i = 0;
        while (i < snippet.Length)
        {
            var open = snippet.IndexOf('[', i);
            // A closing bracket is searched for only after the opening one, so a "]" before any
            // "[" stays as plain text.
            var close = open < 0 ? -1 : snippet.IndexOf(']', open + 1);
            // With no complete pair left, the rest is kept as plain text, brackets included: "a[b"
            // gives the single segment "a[b".
            if (open < 0 || close < 0)
            {
                segments.Add(new TextSegment(snippet[i..], false));
                break;
            }
            // Empty plain segments are skipped, but "[]" still yields an empty match segment.
            if (open > i) segments.Add(new TextSegment(snippet[i..open], false));
            // "x[foo]y" gives "x", "foo" (match), "y"; the brackets themselves are dropped.
            segments.Add(new TextSegment(snippet[(open + 1)..close], true));
            i = close + 1;
        }
        return segments;
    }
}
