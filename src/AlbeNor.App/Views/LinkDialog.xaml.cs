using System.Windows;
using System.Windows.Controls;
using AlbeNor.App.ViewModels;

namespace AlbeNor.App.Views;

/// <summary>Modal "add a link": an address, and optionally a caption to show instead of it.</summary>
public partial class LinkDialog : Window
{
    public LinkDialog()
    {
        InitializeComponent();
        Owner = Application.Current?.MainWindow;

        // Title bar before the window's first Activate() — see FindFileDialog's note on why
        // Loaded is too late.
        SourceInitialized += (_, _) =>
        {
            Theme.ThemeManager.ApplyTitleBar(this);
            DialogFit.Apply(this);
        };
        Loaded += (_, _) =>
        {
            UrlBox.Focus();
            // Refresh runs once on load so the Add button starts disabled while the address box is
            // empty.
            Refresh();
        };
    }

    /// <summary>The draft the dialog produced; null unless the user committed it.</summary>
    public LinkDraft? Result { get; private set; }

    private void Refresh()
    {
        // Saving an empty address is not possible, because nothing could open on a click
        AddButton.IsEnabled = !string.IsNullOrWhiteSpace(UrlBox.Text);
    }

    private void UrlBox_TextChanged(object sender, TextChangedEventArgs e) => Refresh();

    private void Add_Click(object sender, RoutedEventArgs e)
    {
        // A caption of only whitespace is stored as null, so the address is shown in its place.
        Result = new LinkDraft(UrlBox.Text.Trim(), string.IsNullOrWhiteSpace(TitleBox.Text) ? null : TitleBox.Text.Trim());
        DialogResult = true;
    }
}
