using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using AlbeNor.App.Services;
using AlbeNor.App.ViewModels;
using AlbeNor.Windows.Shell;

namespace AlbeNor.App.Views;

/// <summary>
/// The main window over <see cref="ShellViewModel"/>: drag to reorder on the four lists, file and
/// link drops on the main content and on a Space, row menus through <see cref="AppMenus"/>, the search
/// keys, activation and closing, and drive arrivals from WM_DEVICECHANGE.
/// </summary>
public partial class MainWindow : Window
{
    private readonly ShellViewModel _shell;

    public MainWindow(ShellViewModel shell, AppServices services)
    {
        _shell = shell;
        InitializeComponent();
        DataContext = shell;

        DragReorder.Attach(SpaceList, DragReorder.SpaceFormat,
            (a, b) => shell.MoveSpace((SpaceListItemViewModel)a, (SpaceListItemViewModel)b), () => shell.FilterText.Length == 0);
        DragReorder.Attach(FileList, DragReorder.FileFormat,
            (a, b) => shell.Current?.MoveFile((ResourceRowViewModel)a, (ResourceRowViewModel)b), alsoLink: true);
        DragReorder.Attach(LinkList, DragReorder.LinkFormat,
            (a, b) => shell.Current?.MoveLink((ResourceRowViewModel)a, (ResourceRowViewModel)b), alsoLink: true);
        DragReorder.Attach(SnippetList, DragReorder.SnippetFormat,
            (a, b) => shell.Current?.MoveSnippet((SnippetViewModel)a, (SnippetViewModel)b));

        shell.FocusSearchRequested += () => { SearchBox.Focus(); SearchBox.SelectAll(); };
        Activated += (_, _) => { shell.IsWindowActive = true; shell.OnWindowActivated(); };
        Deactivated += (_, _) => shell.IsWindowActive = false;
        Closing += (_, _) => shell.OnClosing();
        SourceInitialized += (_, _) =>
        {
            Theme.ThemeManager.ApplyTitleBar(this);
            HwndSource.FromHwnd(new WindowInteropHelper(this).Handle)?.AddHook(WndProc);
        };
    }

    private nint WndProc(nint hwnd, int message, nint wParam, nint lParam, ref bool handled)
    {
        if (DeviceChange.IsVolumeChange(message, wParam.ToInt64())) _shell.OnVolumesChanged();
        return nint.Zero;
    }

    /// <summary>Files from Explorer, or text with paths and web addresses from a browser.</summary>
    private static IncomingItems? Incoming(IDataObject data)
    {
        if (data.GetData(DataFormats.FileDrop) is string[] files) return new IncomingItems(files, []);
        if (data.GetData(DataFormats.UnicodeText) is string text)
        {
            var (paths, urls) = IncomingParser.ClassifyText(text);
            return new IncomingItems(paths, urls);
        }
        return null;
    }

    private async void Window_Drop(object sender, DragEventArgs e)
    {
        if (e.Handled || _shell.Current is null || Incoming(e.Data) is not { } items) return;
        e.Handled = true;
        await _shell.Current.AddIncomingAsync(items);
    }

    /// <summary>A file drop adds to that Space; a row dragged from the open Space adds it there too.</summary>
    private async void SpaceList_Drop(object sender, DragEventArgs e)
    {
        if (e.Handled || (e.OriginalSource as DependencyObject) is not { } source
            || ItemsControl.ContainerFromElement(SpaceList, source) is not ListBoxItem { DataContext: SpaceListItemViewModel target }) return;
        var row = e.Data.GetData(DragReorder.FileFormat) ?? e.Data.GetData(DragReorder.LinkFormat);
        if (row is ResourceRowViewModel dragged)
        {
            e.Handled = true;
            if (_shell.CanDropResourceOn(target)) _shell.AddResourceToSpace(dragged, target);
            return;
        }
        if (Incoming(e.Data) is not { } items) return;
        e.Handled = true;
        await _shell.DropOnSpaceAsync(target, items);
    }

    private void SearchBox_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.Down: _shell.MoveSearchSelection(1); e.Handled = true; break;
            case Key.Up: _shell.MoveSearchSelection(-1); e.Handled = true; break;
            case Key.Enter: _shell.OpenSelectedSearchResult(); e.Handled = true; break;
            case Key.Escape: _shell.ClearSearchCommand.Execute(null); e.Handled = true; break;
        }
    }

    private void SearchList_MouseUp(object sender, MouseButtonEventArgs e)
    {
        if (SearchList.SelectedItem is SearchResultViewModel result) _shell.OpenSearchResultCommand.Execute(result);
    }

    private void AddMenu_Click(object sender, RoutedEventArgs e)
    {
        if (_shell.Current is { } space) AppMenus.Open(AppMenus.Add(space), AddButton);
    }

    private void SpaceMenu_Click(object sender, RoutedEventArgs e) => AppMenus.Open(AppMenus.Space(_shell), SpaceMenuButton, alignRight: true);

    private void RowMenu_Click(object sender, RoutedEventArgs e)
    {
        if (_shell.Current is { } space && sender is Button { DataContext: ResourceRowViewModel row } button)
            AppMenus.Open(AppMenus.Row(space, row), button, alignRight: true);
    }

    private void SnippetMenu_Click(object sender, RoutedEventArgs e)
    {
        if (_shell.Current is { } space && sender is Button { DataContext: SnippetViewModel snippet } button)
            AppMenus.Open(AppMenus.Snippet(space, snippet), button, alignRight: true);
    }

    private void AlsoIn_Click(object sender, RoutedEventArgs e)
    {
        if (_shell.Current is { } space && sender is Button { DataContext: ResourceRowViewModel row } button)
            AppMenus.Open(AppMenus.AlsoIn(space, row), button);
    }

    private void Row_DoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (sender is ListBox { SelectedItem: ResourceRowViewModel row } && _shell.Current is { } space)
            space.DefaultActionCommand.Execute(row);
    }

    private void Snippet_DoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (sender is ListBox { SelectedItem: SnippetViewModel snippet } && _shell.Current is { } space)
            space.EditSnippetCommand.Execute(snippet);
    }
}
