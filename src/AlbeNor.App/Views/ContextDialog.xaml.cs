/*
 * Edits one item's context text, starting from an existing value, and reports the outcome through
 * Result once DialogResult is true. Result stays null if the dialog closes any other way.
 */
using System.Windows;

namespace AlbeNor.App.Views
{
    public partial class ContextDialog : Window
    {
        public string? Result { get; private set; }

        public ContextDialog(string itemName, string? existing)
        {
            InitializeComponent();
            Owner = Application.Current?.MainWindow;
            Heading.Text = "Context for " + itemName;
            ContextBox.Text = existing ?? "";
            // Remove is only offered when there is non-blank context to clear.
            RemoveButton.Visibility = string.IsNullOrWhiteSpace(existing) ? Visibility.Collapsed : Visibility.Visible;
            SourceInitialized += (_, _) =>
            {
                Theme.ThemeManager.ApplyTitleBar(this);
                DialogFit.Apply(this);
            };
            Loaded += (_, _) =>
            {
                ContextBox.Focus();
                // Placing the caret at the end lets typing append to the existing text.
                ContextBox.CaretIndex = ContextBox.Text.Length;
            };
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            // Saving whitespace-only text yields "", the same Result that Remove gives.
            Result = ContextBox.Text.Trim();
            DialogResult = true;
        }

        private void Remove_Click(object sender, RoutedEventArgs e)
        {
            Result = "";
            DialogResult = true;
        }
    }
}
