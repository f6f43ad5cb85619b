using AlbeNor.Core.Abstractions;

namespace AlbeNor.Windows.Shell;

/// <summary>
/// Looks for a moved file or folder in the tree of the nearest existing ancestor of its original path.
/// The search is bounded by depth (4 levels, 2 from a volume root), by the entries visited (20,000),
/// by time (2 seconds) and by the number of results (8); a match is by name, ignoring case, and by kind
/// (file or folder). Reparse points are not walked.
/// </summary>
public sealed class CandidateFinder : ICandidateFinder
{
    public static readonly TimeSpan TimeBudget = TimeSpan.FromSeconds(2);
    public const int MaxDepth = 4;
    public const int MaxVisited = 20000;
    public const int MaxResults = 8;

    /// <summary>
    /// Candidates for a moved `lastKnownPath`: at most `MaxResults`, without the original path, within
    /// the range and time. An empty list when there is no name or no existing ancestor.
    /// </summary>
    public IReadOnlyList<string> Find(string lastKnownPath, bool folder, CancellationToken cancellation)
    {
        var results = new List<string>();
        try
        {
            // Paths of length 3 or less (such as "C:\") keep their trailing separator so a drive
            // root is not trimmed to "C:", which GetFileName would read as an empty name.
            var trimmed = lastKnownPath.Length > 3 ? lastKnownPath.TrimEnd('\\', '/') : lastKnownPath;
            var name = Path.GetFileName(trimmed);
            var ancestor = NearestExistingAncestor(lastKnownPath);
            if (string.IsNullOrEmpty(name) || ancestor is null)
            {
                return results;
            }

            // An ancestor that is a volume root is searched 2 levels deep, any other 4.
            var maxDepth = Path.GetPathRoot(ancestor)?.TrimEnd('\\') == ancestor.TrimEnd('\\') ? 2 : MaxDepth;
            var deadline = DateTime.UtcNow + TimeBudget;
            var queue = new Queue<(string Path, int Depth)>();
            queue.Enqueue((ancestor, 0));
            int visited = 0;
            // Breadth-first order means nearer matches are found first; the loop ends once
            // MaxResults candidates exist or the queue empties.
            while (queue.Count > 0 && results.Count < MaxResults)
            {
                cancellation.ThrowIfCancellationRequested();
                var (directory, depth) = queue.Dequeue();
                IEnumerable<string> entries;
                try
                {
                    // An unreadable directory is skipped and the search goes on with the remaining
                    // queue instead of aborting.
                    entries = Directory.EnumerateFileSystemEntries(directory);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    continue;
                }

                foreach (var entry in entries)
                {
                    visited++;
                    // The budgets are checked per entry, so a single huge directory cannot overrun
                    // them; e.g. the 20 001st entry returns what was found so far.
                    if (visited > MaxVisited || DateTime.UtcNow > deadline)
                    {
                        return results;
                    }

                    var entryName = Path.GetFileName(entry);
                    var entryIsDirectory = IsDirectory(entry);
                    if (string.Equals(entryName, name, StringComparison.OrdinalIgnoreCase)
                        && entryIsDirectory == folder
                        && !string.Equals(entry, trimmed, StringComparison.OrdinalIgnoreCase))
                    {
                        results.Add(entry);
                        if (results.Count >= MaxResults)
                        {
                            break;
                        }
                    }

                    // Depth counts from the ancestor at 0; with maxDepth 4 directories at depth 4
                    // are still enqueued and scanned, but none deeper.
                    if (entryIsDirectory && depth + 1 <= maxDepth && !IsReparsePointDirectory(entry))
                    {
                        queue.Enqueue((entry, depth + 1));
                    }
                }
            }
        }
        catch (OperationCanceledException)
        {
            // On cancellation the candidates found so far are returned.
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            // On a file system error the candidates found so far are returned.
        }

        return results;
    }

    /// <summary>The nearest existing ancestor of the path, or null.</summary>
    public static string? NearestExistingAncestor(string path)
    {
        try
        {
            var trimmed = path.Length > 3 ? path.TrimEnd('\\', '/') : path;
            // Starts from the parent, never the path itself, so an existing original is not
            // returned as its own ancestor.
            var directory = Path.GetDirectoryName(trimmed);
            while (!string.IsNullOrEmpty(directory))
            {
                if (Directory.Exists(directory))
                {
                    return directory;
                }

                directory = Path.GetDirectoryName(directory);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
        }

        return null;
    }

    private static bool IsDirectory(string path)
    {
        try
        {
            return File.GetAttributes(path).HasFlag(FileAttributes.Directory);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>A folder that is a reparse point (other than a cloud placeholder) is not entered; neither is one whose attributes cannot be read.</summary>
    private static bool IsReparsePointDirectory(string path)
    {
        try
        {
            // Cloud placeholder folders carry the recall-on-data-access flag and are still
            // descended into; other reparse points such as junctions are skipped to avoid loops.
            return File.GetAttributes(path).HasFlag(FileAttributes.ReparsePoint)
                && !File.GetAttributes(path).HasFlag((FileAttributes)0x00400000); // FILE_ATTRIBUTE_RECALL_ON_DATA_ACCESS
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Treating unreadable attributes as a reparse point keeps the search from entering a
            // directory it cannot classify.
            return true;
        }
    }
}
