namespace AlbeNor.Core.Domain;

/// <summary>
/// Path normalization so dedup works on "C:/Foo/Bar" and "c:\foo\BAR" alike.
/// </summary>
public static class PathKeys
{
    /// <summary>
    /// Keys depend on the current directory for relative paths, and GetFullPath throws on null,
    /// empty or invalid paths.
    /// </summary>
    public static string From(string path)
    {
        var full = System.IO.Path.GetFullPath(path);
        // Length over three keeps the root separator of a drive root like "C:\".
        if (full.Length > 3) full = full.TrimEnd('\\', '/');
        return full.Replace('/', '\\').ToUpperInvariant();
    }
}
