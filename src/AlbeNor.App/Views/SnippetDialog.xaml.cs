using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using AlbeNor.App.Theme;
using AlbeNor.App.ViewModels;

namespace AlbeNor.App.Views;

/// <summary>Add / edit a snippet. The body is a plain multi-line text area; code is monospaced.</summary>
public partial class SnippetDialog : Window
{
    /// <summary>
    /// Stays null unless Save is clicked, so a cancelled dialog leaves it null.
    /// </summary>
    public SnippetDraft? Result { get; private set; }

    public SnippetDialog(SnippetDraft initial, bool isNew)
    {
        InitializeComponent();
        Owner = Application.Current?.MainWindow;
        Title = isNew ? "New snippet" : "Edit snippet";
        SaveButton.Content = isNew ? "Add" : "Save";

        // Null title or label in the draft shows as empty text; the body is assigned as is.
        TitleBox.Text = initial.Title ?? "";
        LabelBox.Text = initial.Label ?? "";
        BodyBox.Text = initial.Body;
        CodeBox.IsChecked = initial.IsCode;

        SourceInitialized += (_, _) => { ThemeManager.ApplyTitleBar(this); DialogFit.Apply(this); };
        // Refresh runs once here so the buttons start in the right state for the initial body
        // before any edit.
        Loaded += (_, _) =>
        {
            BodyBox.Focus();
            BodyBox.CaretIndex = BodyBox.Text.Length;
            Refresh();
        };
    }

    private void Refresh()
    {
        // A whitespace-only body counts as empty, so neither Save nor Copy is available for it.
        var has = !string.IsNullOrWhiteSpace(BodyBox.Text);
        SaveButton.IsEnabled = has;
        CopyButton.IsEnabled = has;
    }

    private void Code_Changed(object sender, RoutedEventArgs e)
    {
        // Picking "Code" flips the body to a monospaced face; plain text shows as the UI face.
        BodyBox.FontFamily = CodeBox.IsChecked == true ? new FontFamily("Cascadia Mono, Consolas") : TitleBox.FontFamily;
        BodyBox.FontSize = CodeBox.IsChecked == true ? 12.5 : 13.5;
    }

    private void Body_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e) => Refresh();

    private void Copy_Click(object sender, RoutedEventArgs e)
    {
        if (!string.IsNullOrEmpty(BodyBox.Text))
        {
            try
            {
                Clipboard.SetText(BodyBox.Text);
            }
            catch (ExternalException)
            {
                // Another app holds the clipboard; copying is a nicety here, so just skip it.
            }
        }
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        Result = new SnippetDraft(TitleBox.Text, LabelBox.Text, BodyBox.Text, CodeBox.IsChecked == true);
        // Result is set before DialogResult because setting DialogResult closes the modal dialog
        // and ShowDialog returns.
        DialogResult = true;
    }
}
