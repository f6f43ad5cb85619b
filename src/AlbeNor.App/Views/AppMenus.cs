using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using AlbeNor.App.Mvvm;
using AlbeNor.App.ViewModels;

namespace AlbeNor.App.Views;

// ONE menu item construction path for the whole app. Every context menu uses these
// helpers so a change to a command or a label lands in every menu, and the inconsistency that
// came from hand-building each one in XAML cannot recur.
public static class AppMenus
{
    public static ContextMenu Add(SpaceViewModel space, UIElement? target = null)
    {
        var m = New(target);
        m.Items.Add(Item("Files...", "\uE8E5", space.AddFilesCommand));
        m.Items.Add(Item("Folder...", "\uE8B7", space.AddFolderCommand));
        m.Items.Add(Item("Link...", "\uE71B", space.AddLinkCommand));
        m.Items.Add(Item("Snippet...", "\uE943", space.AddSnippetCommand));
        m.Items.Add(new Separator());
        m.Items.Add(Item("Paste", "\uE77F", space.PasteCommand, "Ctrl+V"));
        return m;
    }

    public static ContextMenu Space(ShellViewModel shell, UIElement? target = null)
    {
        var m = New(target);
        m.Items.Add(Item("Rename...", "\uE8AC", shell.RenameSpaceCommand, "F2"));
        m.Items.Add(Item("Color and icon...", "\uE790", shell.MarkerCommand));
        m.Items.Add(Item("Refresh", "\uE72C", shell.RefreshCommand, "F5"));
        m.Items.Add(new Separator());
        m.Items.Add(Danger(Item("Delete Space", "\uE74D", shell.DeleteSpaceCommand)));
        return m;
    }

    /// <summary>The other Spaces that also hold the row, each opening that Space at the row.</summary>
    public static ContextMenu AlsoIn(SpaceViewModel space, ResourceRowViewModel row, UIElement? target = null)
    {
        var m = New(target);
        foreach (var (id, name) in space.SpacesHolding(row).Where(s => s.Id != space.Id))
            m.Items.Add(Item(name, "\uE8B7", new RelayCommand(() => space.OpenSpaceHolding(id, row))));
        return m;
    }

    public static ContextMenu Row(SpaceViewModel space, ResourceRowViewModel row, UIElement? target = null)
    {
        var m = New(target);
        m.Items.Add(Item("Open", "\uE8E5", space.OpenCommand, parameter: row));
        if (!row.IsLink) m.Items.Add(Item("Show in folder", "\uE838", space.ShowInFolderCommand, parameter: row));
        m.Items.Add(Item(row.IsLink ? "Copy link" : "Copy path", "\uE8C8", space.CopyPathCommand, parameter: row));
        if (row.ShowFindFile) m.Items.Add(Item(row.FindLabel + "...", "\uE721", space.FindFileCommand, parameter: row));
        if (row.ShowChangedActions)
        {
            m.Items.Add(Item(row.UseLabel, "\uE73E", space.UseThisFileCommand, parameter: row));
            m.Items.Add(Item("Always use this location", "\uE72E", space.AlwaysUseCommand, parameter: row));
        }
        if (!row.IsLink)
        {
            var trust = Item("Always use whatever is at this location", "\uE72E", space.ToggleTrustCommand, parameter: row);
            trust.IsChecked = row.TrustPath;
            m.Items.Add(trust);
        }
        m.Items.Add(new Separator());
        if (row.IsLink) m.Items.Add(Item("Rename link...", "\uE8AC", space.EditLinkTitleCommand, parameter: row));
        m.Items.Add(Item(row.ContextMenuLabel, "\uE70B", space.EditContextCommand, parameter: row));
        m.Items.Add(Item("Add to another Space...", "\uE710", space.AddToSpaceCommand, parameter: row));
        m.Items.Add(new Separator());
        m.Items.Add(Danger(Item("Remove from this Space", "\uE74D", space.RemoveCommand, parameter: row)));
        return m;
    }

    public static ContextMenu Snippet(SpaceViewModel space, SnippetViewModel snippet, UIElement? target = null)
    {
        var m = New(target);
        m.Items.Add(Item("Copy", "\uE8C8", space.CopySnippetCommand, parameter: snippet));
        m.Items.Add(Item("Edit...", "\uE70F", space.EditSnippetCommand, parameter: snippet));
        m.Items.Add(new Separator());
        m.Items.Add(Danger(Item("Remove", "\uE74D", space.RemoveSnippetCommand, parameter: snippet)));
        return m;
    }

    private static MenuItem Danger(MenuItem item)
    {
        item.SetResourceReference(Control.ForegroundProperty, "DangerText");
        return item;
    }

    private static ContextMenu New(UIElement? target) => new()
    {
        PlacementTarget = target, Placement = PlacementMode.Bottom
    };

    /// <summary>
    /// Records the most recently opened menu; it is overwritten on each Open and never cleared
    /// here.
    /// </summary>
    public static ContextMenu? LastOpened { get; private set; }

    // Opens a menu anchored beneath a trigger element. Left-aligned under the trigger by default;
    // `alignRight` ties the menu's right edge to the trigger's right edge instead.
    //
    // PlacementMode.Bottom anchored it via PlacementTarget, which resolved the visual parent
    // through the popup's own visual tree — not the logical one — so the menu appeared detached
    // from the trigger. Measuring the trigger's exact position and bounds and anchoring to that
    // positions it unambiguously.
    //
    // `bindingHost` is the element that owns the data context (e.g. the marker row). The menu
    // inherits data context through its visual placement target, and a CustomPopupPlacement
    // callback detaches it - so the anchor rectangle must stay relative to the binding host
    // while `target` only positions the popup. Without it, Paste: { Path=CanPaste } reads
    // null and the command is permanently disabled.
    public static void Open(ContextMenu menu, FrameworkElement anchor, FrameworkElement? bindingHost = null,
        bool alignRight = false)
    {
        LastOpened = menu;
        menu.PlacementTarget = bindingHost ?? anchor;
        // Without a binding host the rectangle is empty, so placement falls back to the anchor
        // element itself.
        menu.PlacementRectangle = bindingHost is null ? Rect.Empty
            : new Rect(anchor.TranslatePoint(new Point(0, 0), bindingHost), anchor.RenderSize);
        if (alignRight)
        {
            menu.Placement = PlacementMode.Custom;
            menu.CustomPopupPlacementCallback = (popup, target, _) => new[]
            {
                new CustomPopupPlacement(new Point(target.Width - popup.Width + 6, target.Height - 3),
                    PopupPrimaryAxis.Horizontal)
            };
        }
        else
        {
            // Reset explicitly because a menu reused after a right-aligned open would otherwise
            // keep Custom placement.
            menu.Placement = PlacementMode.Bottom;
        }
        menu.IsOpen = true;
    }

    public static MenuItem Item(string header, string glyph, System.Windows.Input.ICommand command,
        string? gesture = null, object? parameter = null) => new()
    {
        Header = header, Icon = glyph, Command = command, InputGestureText = gesture, CommandParameter = parameter
    };
}
