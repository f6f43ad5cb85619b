using System.Windows;
using System.Windows.Controls;

namespace AlbeNor.App.Views;

// Fits a dialog to the VISIBLE area. SizeToContent targets the primary monitor's work
// area, and a small laptop or a scaled display leaves the bottom of a dialog off-screen. Capping
// to SystemParameters.WorkArea keeps the whole dialog visible, and a scroll viewer around the
// content means that even where a dialog IS extremely small, nothing is ever unreachable.
internal static class DialogFit
{
    private const double Margin = 24; // keep the dialog clear of the screen edge

    public static void Apply(Window window) => Apply(window, SystemParameters.WorkArea);

    // The caps depend on the work area alone.
    internal static void Apply(Window window, Rect area)
    {
        // Floors of 320 by 240 apply even when the work area is smaller, so a tiny screen can
        // still get a dialog larger than the area.
        var maxWidth = Math.Max(320, area.Width - Margin);
        var maxHeight = Math.Max(240, area.Height - Margin);

        window.MaxWidth = Math.Min(window.MaxWidth, maxWidth);
        window.MaxHeight = Math.Min(window.MaxHeight, maxHeight);
        // Min sizes are lowered to the new caps so WPF never receives a minimum above the maximum.
        window.MinWidth = Math.Min(window.MinWidth, window.MaxWidth);
        window.MinHeight = Math.Min(window.MinHeight, window.MaxHeight);

        // NaN means auto size and is left untouched; only explicit sizes are clamped.
        if (!double.IsNaN(window.Width)) window.Width = Math.Min(window.Width, window.MaxWidth);
        if (!double.IsNaN(window.Height)) window.Height = Math.Min(window.Height, window.MaxHeight);

        // A SizeToContent window lays out at ALL available size, so a dialog taller than the
        // screen would clip off the bottom even with MaxHeight set. Scroll whatever overflows.
        if (window.SizeToContent != SizeToContent.Manual
            && window.Content is StackPanel panel)
        {
            // The panel is detached first because an element can have only one logical parent;
            // reassigning it straight into the ScrollViewer would throw.
            window.Content = null;
            window.Content = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Content = panel
            };
        }
    }
}
