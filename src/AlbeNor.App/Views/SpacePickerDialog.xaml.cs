using System.Windows;
using System.Windows.Input;
using AlbeNor.App.Theme;
using AlbeNor.App.ViewModels;
using AlbeNor.Core.Domain;

namespace AlbeNor.App.Views;

/// <summary>
/// The add-to-Space picker. Up/Down move the selection from the filter box, and a double-click adds.
/// <see cref="Choice"/> is set before this closes, and <see langword="null"/> means the picker was cancelled.
/// </summary>
public partial class SpacePickerDialog : Window
{
    private readonly SpacePickerViewModel _vm;

    public SpacePickerDialog(SpacePickerViewModel vm)
    {
        _vm = vm;
        InitializeComponent();
        DataContext = vm;
        Owner = Application.Current?.MainWindow;

        SourceInitialized += (_, _) => { ThemeManager.ApplyTitleBar(this); DialogFit.Apply(this); };
        Loaded += (_, _) => FilterBox.Focus();

        // Choice is set before DialogResult because setting DialogResult closes the window. A null
        // space means cancel and closes with false, and a chosen space closes with true.
        vm.Completed += space =>
        {
            Choice = space;
            DialogResult = space is not null;
        };
    }

    public Space? Choice { get; private set; }

    // The text box keeps its caret for typing, so the arrow keys move the selection instead of the caret.
    private void FilterBox_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.Down:
                _vm.MoveSelection(1);
                e.Handled = true;
                break;
            case Key.Up:
                _vm.MoveSelection(-1);
                e.Handled = true;
                break;
        }
    }

    private void Choices_DoubleClick(object sender, MouseButtonEventArgs e)
    {
        // A double-click goes through the same CanExecute check as the Add command, so it adds
        // nothing while that command is disabled.
        if (_vm.AddCommand.CanExecute(null))
        {
            _vm.AddCommand.Execute(null);
        }
    }
}
