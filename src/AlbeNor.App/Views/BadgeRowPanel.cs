using System;
using System.Windows;
using System.Windows.Controls;

namespace AlbeNor.App.Views;

// A badge row whose FIRST child (the path) ELLIDES instead of pushing the badges off the card.
// Badges keep their natural width; only the path truncates, and it keeps its trailing ellipsis
// via the text box's own format.
public sealed class BadgeRowPanel : Panel
{
    protected override Size MeasureOverride(Size available)
    {
        // Child 0 is always treated as the path and every later child as a badge.
        if (InternalChildren.Count == 0) return new Size(0, 0);

        // Badges are laid out at their natural width; sum them to find the path's inline budget.
        double badgesWidth = 0;
        double badgesHeight = 0;
        for (int i = 1; i < InternalChildren.Count; i++)
        {
            var badge = InternalChildren[i];
            // Collapsed badges are still measured, as WPF expects, but contribute no width or
            // height.
            badge.Measure(new Size(double.PositiveInfinity, available.Height));
            if (badge.Visibility != Visibility.Collapsed)
            {
                badgesWidth += badge.DesiredSize.Width;
                badgesHeight = Math.Max(badgesHeight, badge.DesiredSize.Height);
            }
        }

        var path = InternalChildren[0];
        // Give the path whatever is left of the row, so its own TextWrapping="NoWrap" + end ellipsis
        // engage once the name outgrows that share.
        double pathBudget = double.IsInfinity(available.Width) ? double.PositiveInfinity
            : Math.Max(0, available.Width - badgesWidth);
        path.Measure(new Size(pathBudget, available.Height));

        double height = Math.Max(badgesHeight, path.DesiredSize.Height);
        double desiredWidth = path.DesiredSize.Width + badgesWidth;
        // Clamped to the available width so the row never asks for more than it was offered.
        return new Size(double.IsInfinity(available.Width) ? desiredWidth : Math.Min(desiredWidth, available.Width), height);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        if (InternalChildren.Count == 0) return finalSize;

        // Sum the visible badges' widths.
        double badgesWidth = 0;
        for (int i = 1; i < InternalChildren.Count; i++)
            if (InternalChildren[i].Visibility != Visibility.Collapsed) badgesWidth += InternalChildren[i].DesiredSize.Width;

        // The path takes exactly the space left after the badges (or its natural width, if less).
        double pathWidth = Math.Min(InternalChildren[0].DesiredSize.Width, Math.Max(0, finalSize.Width - badgesWidth));
        var path = InternalChildren[0];
        path.Arrange(new Rect(0, (finalSize.Height - path.DesiredSize.Height) / 2, pathWidth, path.DesiredSize.Height));

        // Badges pack right after the path, each vertically centered.
        double x = pathWidth;
        for (int i = 1; i < InternalChildren.Count; i++)
        {
            var badge = InternalChildren[i];
            if (badge.Visibility == Visibility.Collapsed) continue;
            badge.Arrange(new Rect(x, (finalSize.Height - badge.DesiredSize.Height) / 2, badge.DesiredSize.Width, badge.DesiredSize.Height));
            x += badge.DesiredSize.Width;
        }
        return finalSize;
    }
}
