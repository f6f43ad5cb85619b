using System.Windows;
using System.Windows.Input;
using AlbeNor.App.ViewModels;

namespace AlbeNor.App.Views;

/// <summary>Modal host for the missing-file recovery flow. Closes with True when the user
/// made a choice, False if they left it.</summary>
public partial class FindFileDialog : Window
{
    private readonly FindFileViewModel _vm;

    public FindFileDialog(FindFileViewModel vm)
    {
        _vm = vm;
        InitializeComponent();

        DataContext = vm;
        Owner = Application.Current?.MainWindow;

        // Title bar before the window's first Activate(): a handler registered on Loaded would
        // restyle a caption Windows has already painted. SourceInitialized already carries a
        // live handle and lands before the first paint.
        SourceInitialized += (_, _) =>
        {
            Theme.ThemeManager.ApplyTitleBar(this);
            DialogFit.Apply(this);
        };

        // The search starts only once the window is loaded, so the candidate list is shown while
        // it fills.
        Loaded += async (_, _) => await vm.StartAsync();

        // Any completion closes the dialog; only a non-cancel action counts as a choice.
        vm.Completed += choice =>
        {
            Choice = choice;
            // Setting DialogResult closes the modal window; default Action is the cancel case and
            // gives False.
            DialogResult = choice.Action != default;
        };
    }

    /// <summary>
    /// Stays Cancelled when the window is closed without the view model completing.
    /// </summary>
    public FindFileChoice Choice { get; private set; } = FindFileChoice.Cancelled;

    private void Candidate_DoubleClick(object sender, MouseButtonEventArgs e)
    {
        // A double-click on an empty part of the list, with nothing selected, does nothing.
        if (_vm.SelectedCandidate is not null) _vm.UseSelectedCommand.Execute(null);
    }
}
