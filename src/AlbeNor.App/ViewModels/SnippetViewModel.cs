/*
 * Wraps a Snippet as a bindable row, with derived flags and a display name, and turns it into a
 * SnippetDraft for editing. Update swaps in a new snippet and notifies every bound property so the
 * row refreshes in place.
 */
namespace AlbeNor.App.ViewModels;

using AlbeNor.App.Mvvm;
using AlbeNor.Core.Domain;

/// <summary>A snippet row in the Space detail pane.</summary>
public sealed class SnippetViewModel : ObservableObject
{
    private Snippet _snippet;

    public SnippetViewModel(Snippet snippet) => _snippet = snippet;

    public Snippet Snippet => _snippet;
    public Guid Id => _snippet.Id;
    public string? Title => _snippet.Title;
    public string? Label => _snippet.Label;
    public string Body => _snippet.Body;

    public bool HasTitle => !string.IsNullOrWhiteSpace(_snippet.Title);
    public bool IsCode => _snippet.IsCode;
    public bool HasLabel => !string.IsNullOrWhiteSpace(_snippet.Label);

    public string RowActionsName => $"Actions for {this}";

    /// <summary>
    /// Uses the title if it is not blank, or else the first non-empty body line. A 75-character
    /// line becomes its first 60 characters plus "...", and a blank body gives "Snippet".
    /// </summary>
    public override string ToString() =>
        HasTitle
            ? _snippet.Title!
            : _snippet.Body.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                  .FirstOrDefault()?.Trim() is { Length: > 0 } firstLine
                ? firstLine.Length <= 60 ? firstLine : firstLine[..60] + "..."
                : "Snippet";

    public SnippetDraft Draft => new(_snippet.Title, _snippet.Label, _snippet.Body, _snippet.IsCode);

    public void Update(Snippet snippet)
    {
        _snippet = snippet;
        Raise(nameof(Snippet));
        Raise(nameof(Title));
        Raise(nameof(Label));
        Raise(nameof(Body));
        // RowActionsName is built from ToString, so it must be raised too, or its text would stay
        // stale.
        Raise(nameof(RowActionsName));
        Raise(nameof(HasTitle));
        Raise(nameof(HasLabel));
        Raise(nameof(IsCode));
    }
}

public sealed record SnippetDraft(string? Title, string? Label, string Body, bool IsCode = false);

public sealed record LinkDraft(string Url, string? Title);
