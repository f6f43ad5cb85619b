namespace AlbeNor.Core.Urls;

/// <summary>The identity key of a web address, so the same page saved twice is one link.</summary>
public static class UrlIdentity
{
    /// <summary>
    /// Lower-cased scheme and host, default port and fragment dropped, no trailing slash; a
    /// missing scheme reads as https. Null for text with spaces, a path, or no host with a dot.
    /// </summary>
    public static string? Normalize(string? text)
    {
        var s = text?.Trim();
        if (string.IsNullOrEmpty(s) || s.Any(char.IsWhiteSpace) || s.StartsWith('\\') || s.StartsWith('/')
            || (s.Length >= 2 && char.IsLetter(s[0]) && s[1] == ':'))
        {
            return null;
        }

        if (!s.Contains("://", StringComparison.Ordinal)) s = "https://" + s;
        if (!Uri.TryCreate(s, UriKind.Absolute, out var uri)
            || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
            || !(uri.Host.Contains('.') || uri.IsLoopback))
        {
            return null;
        }

        var port = uri.IsDefaultPort ? "" : ":" + uri.Port;
        return $"{uri.Scheme}://{uri.Host.ToLowerInvariant()}{port}{uri.AbsolutePath.TrimEnd('/')}{uri.Query}";
    }
}
