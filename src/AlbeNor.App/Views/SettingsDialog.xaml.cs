using System.Windows;
using System.Windows.Controls.Primitives;
using AlbeNor.App.Theme;
using AlbeNor.App.ViewModels;

namespace AlbeNor.App.Views;

public partial class SettingsDialog : Window
{
    public SettingsDialog(SettingsViewModel vm)
    {
        InitializeComponent();
        DataContext = vm;
        Owner = Application.Current?.MainWindow;
        // Caps the height at 870 but always leaves 60 px of the work area free; a 768-high work
        // area gives 708.
        Height = Math.Min(870, SystemParameters.WorkArea.Height - 60);

        SourceInitialized += (_, _) => { ThemeManager.ApplyTitleBar(this); DialogFit.Apply(this); };
        vm.CloseRequested += Close;

        // The custom accent is committed once a slider drag ends, a key or the left mouse button
        // is released, or the window closes.
        AddHandler(Thumb.DragCompletedEvent, new DragCompletedEventHandler((_, _) => vm.CommitCustomAccent()));
        PreviewKeyUp += (_, _) => vm.CommitCustomAccent();
        PreviewMouseLeftButtonUp += (_, _) => vm.CommitCustomAccent();
        Closing += (_, _) => vm.CommitCustomAccent();
    }
}
