/*
 * Tracks timeouts per root key and reports a root as open, so its checks are blocked, until a
 * backoff window passes. Each RecordTimeout lengthens the window, RecordSuccess clears the root's
 * state, and one lock guards every access to the shared dictionary.
 */
namespace AlbeNor.Core.Recovery;

/// <summary>
/// Per-root circuit breaker for path checks, with escalating backoff
/// after timeouts.
/// </summary>
public sealed class CircuitBreaker
{
    private static readonly TimeSpan[] Backoff =
    {
        TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(2),
        TimeSpan.FromMinutes(5), TimeSpan.FromMinutes(10),
    };

    private readonly TimeProvider _time;
    private readonly object _gate = new();
    private readonly Dictionary<string, (int Strikes, DateTimeOffset ReopenAt)> _state
        = new(StringComparer.OrdinalIgnoreCase);

    public CircuitBreaker(TimeProvider time) => _time = time;

    // Open after a recorded timeout; reopen after backoff.
    public bool IsOpen(string root)
    {
        lock (_gate)
        {
            // An entry past its ReopenAt is kept, so a later timeout still counts its earlier
            // strikes.
            return _state.TryGetValue(root, out var s) && _time.GetUtcNow() < s.ReopenAt;
        }
    }

    public void RecordTimeout(string root)
    {
        lock (_gate)
        {
            var strikes = _state.TryGetValue(root, out var s) ? s.Strikes + 1 : 1;
            // Strikes index the table, capped at its last entry: the third timeout waits 5
            // minutes, the fifth waits 10.
            var backoff = Backoff[Math.Min(strikes - 1, Backoff.Length - 1)];
            _state[root] = (strikes, _time.GetUtcNow() + backoff);
        }
    }

    public void RecordSuccess(string root)
    {
        lock (_gate) { _state.Remove(root); }
    }

    /// <summary>Clear all per-root state.</summary>
    public void ResetAll()
    {
        lock (_gate) { _state.Clear(); }
    }

    /// <summary>Local-volume root key is the drive letter; UNC is
    /// \\server.</summary>
    public static string RootKey(string path)
    {
        if (path.StartsWith(@"\\?\UNC\", StringComparison.OrdinalIgnoreCase))
        {
            // "\\?\UNC\srv\share" becomes "\\srv\share".
            path = @"\\" + path[8..];
        }
        else if (path.StartsWith(@"\\?\", StringComparison.Ordinal))
        {
            path = path[4..];
        }

        if (path.StartsWith(@"\\", StringComparison.Ordinal))
        {
            var segments = path.TrimStart('\\').Split('\\', 2);
            return @"\\" + segments[0].ToUpperInvariant();   // server only
        }
        // "c:\dir" yields "C:"; any other path is the whole string upper-cased.
        return path.Length >= 2 && path[1] == ':'
            ? path[..2].ToUpperInvariant()
            : path.ToUpperInvariant();
    }
}
