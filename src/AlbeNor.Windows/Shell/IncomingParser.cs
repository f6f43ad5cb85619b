using AlbeNor.Core.Urls;

namespace AlbeNor.Windows.Shell;

/// <summary>Sorts incoming text into existing paths and web addresses.</summary>
public static class IncomingParser
{
    /// <summary>Lines of text: existing paths go to the path list, URLs to the link list; the rest is dropped.</summary>
    public static (IReadOnlyList<string> Paths, IReadOnlyList<string> Urls) ClassifyText(string text, Func<string, bool>? pathExists = null)
    {
        // The existence check can be swapped for tests; by default it accepts both files and
        // folders.
        pathExists ??= p => File.Exists(p) || Directory.Exists(p);
        var paths = new List<string>();
        var urls = new List<string>();
        if (string.IsNullOrWhiteSpace(text))
        {
            return (paths, urls);
        }

        foreach (var raw in text.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries))
        {
            // Quotes are stripped because paths copied from Explorer's "Copy as path" come wrapped
            // in them.
            var candidate = raw.Trim().Trim('"');
            if (candidate.Length == 0)
            {
                continue;
            }

            // A line that looks like a path but does not exist is not then tried as a URL, since
            // LooksLikeUrl rejects path-shaped text.
            if (LooksLikePath(candidate) && pathExists(candidate))
            {
                paths.Add(candidate);
            }
            else if (LooksLikeUrl(candidate))
            {
                urls.Add(candidate);
            }
        }

        return (paths, urls);
    }

    /// <summary>
    /// Accepts drive-letter paths with either slash (e.g. "C:/x") and UNC paths starting with two
    /// backslashes; relative paths are rejected.
    /// </summary>
    public static bool LooksLikePath(string s) =>
        (s.Length >= 3 && char.IsLetter(s[0]) && s[1] == ':' && (s[2] == '\\' || s[2] == '/'))
        || s.StartsWith("\\\\", StringComparison.Ordinal);

    /// <summary>The text can be a web address: no spaces, not a path, and it normalizes as a URL.</summary>
    public static bool LooksLikeUrl(string s) => !s.Contains(' ') && !LooksLikePath(s) && UrlIdentity.Normalize(s) is not null;
}
