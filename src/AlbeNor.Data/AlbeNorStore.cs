/*
 * Keeps spaces, the file, folder and URL resources linked into them, per-space text snippets, a
 * per-resource path history and a full-text search index in one SQLite database. Every public
 * write runs through Run, which opens a fresh connection and a transaction and commits only when
 * the work returns, so each call is all-or-nothing; reads go through Read without a transaction.
 * Resources are shared: a SpaceItems row links a resource to a space, and a resource is deleted
 * once no link is left. Spaces are soft-deleted first and purged later. The search index is filled
 * only by RebuildSearchIndex, and Search reads it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using AlbeNor.Core.Abstractions;
using AlbeNor.Core.Domain;
using Microsoft.Data.Sqlite;

namespace AlbeNor.Data;

/// <summary>
/// Implements ISpaceStore. Times are stored as round-trip text and enums as lowercase words, and
/// the private helpers convert in both directions.
/// </summary>
public sealed class AlbeNorStore : ISpaceStore
{
    /// <summary>
    /// Maximum number of ResourceHistory rows kept per resource; AddHistory trims older rows after
    /// each insert.
    /// </summary>
    private const int HistoryLimit = 20;
    private readonly string _databasePath;
    /// <summary>
    /// Source of the current time; a caller may pass its own provider so stored timestamps are
    /// predictable.
    /// </summary>
    private readonly TimeProvider _time;

    public AlbeNorStore(string databasePath, TimeProvider? time = null)
    {
        _databasePath = databasePath;
        _time = time ?? TimeProvider.System;
    }

    /// <summary>The live database file, which backups copy.</summary>
    public string DatabasePath => _databasePath;

    /// <summary>
    /// Read again on each use, so two uses inside one statement may return different instants.
    /// </summary>
    private DateTimeOffset Now => _time.GetUtcNow();

    /// <summary>
    /// Commit is reached only if work returns normally; if it throws, the using declarations
    /// dispose the uncommitted transaction, which rolls back every statement the work ran.
    /// </summary>
    private T Run<T>(Func<SqliteConnection, SqliteTransaction, T> work)
    {
        using var cnn = AlbeNorDatabase.Open(_databasePath);
        using var tx = cnn.BeginTransaction();
        var result = work(cnn, tx);
        tx.Commit();
        return result;
    }

    /// <summary>
    /// Adapts void work to the generic Run by returning a dummy null.
    /// </summary>
    private void Run(Action<SqliteConnection, SqliteTransaction> work)
        => Run<object?>((c, t) => { work(c, t); return null; });

    /// <summary>
    /// Opens a connection but no transaction, so the work sees each statement's committed data
    /// separately.
    /// </summary>
    private T Read<T>(Func<SqliteConnection, T> work)
    {
        using var cnn = AlbeNorDatabase.Open(_databasePath);
        return work(cnn);
    }

    /// <summary>
    /// Binds every argument as a named parameter, so values never become part of the SQL text; a
    /// null value is bound as SQL NULL through DBNull.Value. Passing null for t runs the command
    /// outside any transaction.
    /// </summary>
    private static SqliteCommand Cmd(SqliteConnection c, SqliteTransaction? t, string sql, params (string, object?)[] args)
    {
        var cmd = c.CreateCommand();
        cmd.Transaction = t;
        cmd.CommandText = sql;
        foreach (var (name, value) in args)
        {
            cmd.Parameters.AddWithValue(name, value ?? DBNull.Value);
        }
        return cmd;
    }

    /// <summary>
    /// Round-trip "O" text keeps the offset and full precision; because times are stored this way,
    /// the SQL range filters and ORDER BY clauses below compare these strings.
    /// </summary>
    private static string TimeText(DateTimeOffset value) => value.ToString("O", CultureInfo.InvariantCulture);

    /// <summary>
    /// Parses with RoundtripKind so the stored offset comes back unchanged; SQL NULL becomes null.
    /// </summary>
    private static DateTimeOffset? TimeOrNull(object value)
        => value is DBNull ? null : DateTimeOffset.Parse((string)value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);

    private static string? TextOrNull(object value) => value is DBNull ? null : (string)value;

    /// <summary>
    /// Any value other than File and Folder is written as "url".
    /// </summary>
    private static string KindText(ResourceKind kind) => kind switch
    {
        ResourceKind.File => "file",
        ResourceKind.Folder => "folder",
        _ => "url",
    };

    /// <summary>
    /// Unknown text reads back as Url.
    /// </summary>
    private static ResourceKind KindFrom(string text) => text switch
    {
        "file" => ResourceKind.File,
        "folder" => ResourceKind.Folder,
        _ => ResourceKind.Url,
    };

    /// <summary>
    /// Changed, and any value not listed, is written as "changed".
    /// </summary>
    private static string StateText(ResourceState state) => state switch
    {
        ResourceState.Available => "available",
        ResourceState.Unavailable => "unavailable",
        ResourceState.NeedsFind => "needs_find",
        _ => "changed",
    };

    /// <summary>
    /// Unknown or missing-state text reads back as Available.
    /// </summary>
    private static ResourceState StateFrom(string text) => text switch
    {
        "unavailable" => ResourceState.Unavailable,
        "needs_find" => ResourceState.NeedsFind,
        "changed" => ResourceState.Changed,
        _ => ResourceState.Available,
    };

    /// <summary>
    /// State, and any value not listed, is written as "state"; GetHistory maps it back the same
    /// way.
    /// </summary>
    private static string HistoryText(ResourceHistoryKind kind) => kind switch
    {
        ResourceHistoryKind.Followed => "followed",
        ResourceHistoryKind.Confirmed => "confirmed",
        ResourceHistoryKind.FoundByUser => "found_by_user",
        _ => "state",
    };

    /// <summary>
    /// Eight columns in the order ReadSpace reads them; ListSpaces appends a ninth column, the item
    /// count, at index 8.
    /// </summary>
    private const string SpaceColumns = "s.Id, s.Name, s.Color, s.Icon, s.SortOrder, s.CreatedUtc, s.UpdatedUtc, s.DeletedUtc";
    /// <summary>
    /// Eighteen columns in the exact order ReadResource reads them from offset o; changing either
    /// list means changing the other.
    /// </summary>
    private const string ResourceColumns = "r.Id, r.Kind, r.Name, r.Path, r.PathKey, r.VolumeId, r.NativeId, r.IdentityVersion, r.IdentityJson, r.Url, r.UrlKey, r.State, r.StateReason, r.TrustPath, r.StateChangedUtc, r.LastVerifiedUtc, r.CreatedUtc, r.Context";
    /// <summary>
    /// Column order matches ReadSnippet's indexes 0 to 8.
    /// </summary>
    private const string SnippetColumns = "Id, SpaceId, Title, Label, Body, SortOrder, CreatedUtc, UpdatedUtc, IsCode";

    /// <summary>
    /// Reads one resource starting at column o, so a query may put other columns first; ListItems
    /// uses o = 5. TrustPath is stored as 0/1, and CreatedUtc is the only time column asserted to
    /// be non-null.
    /// </summary>
    private static Resource ReadResource(SqliteDataReader r, int o = 0) => new(
        Guid.Parse(r.GetString(o)),
        KindFrom(r.GetString(o + 1)),
        r.GetString(o + 2),
        TextOrNull(r.GetValue(o + 3)),
        TextOrNull(r.GetValue(o + 4)),
        TextOrNull(r.GetValue(o + 5)),
        TextOrNull(r.GetValue(o + 6)),
        r.IsDBNull(o + 7) ? null : r.GetInt32(o + 7),
        TextOrNull(r.GetValue(o + 8)),
        TextOrNull(r.GetValue(o + 9)),
        TextOrNull(r.GetValue(o + 10)),
        StateFrom(r.GetString(o + 11)),
        TextOrNull(r.GetValue(o + 12)),
        r.GetInt32(o + 13) != 0,
        TimeOrNull(r.GetValue(o + 14)),
        TimeOrNull(r.GetValue(o + 15)),
        TimeOrNull(r.GetValue(o + 16))!.Value,
        TextOrNull(r.GetValue(o + 17)));

    /// <summary>
    /// CreatedUtc and UpdatedUtc are required; DeletedUtc is null for an active space.
    /// </summary>
    private static Space ReadSpace(SqliteDataReader r) => new(
        Guid.Parse(r.GetString(0)),
        r.GetString(1),
        TextOrNull(r.GetValue(2)),
        TextOrNull(r.GetValue(3)),
        r.GetInt32(4),
        TimeOrNull(r.GetValue(5))!.Value,
        TimeOrNull(r.GetValue(6))!.Value,
        TimeOrNull(r.GetValue(7)));

    /// <summary>
    /// Code 19 is SQLite's constraint-violation code, raised here for the unique indexes on space
    /// names and resource identities.
    /// </summary>
    private static bool IsConstraint(SqliteException e) => e.SqliteErrorCode == 19;

    /// <summary>
    /// The name is trimmed before the insert, so " Work " and "Work" collide on the unique name
    /// index.
    /// </summary>
    public Space CreateSpace(string name, string? color = null, string? icon = null)
    {
        name = name.Trim();
        return Run((c, t) =>
        {
            // Appends after the highest active SortOrder; with no active spaces COALESCE yields
            // -1, so the first space gets 0.
            var max = Convert.ToInt32(Cmd(c, t, "SELECT COALESCE(MAX(SortOrder), -1) + 1 FROM Spaces WHERE DeletedUtc IS NULL;").ExecuteScalar());
            var space = new Space(Guid.NewGuid(), name, color, icon, max, Now, Now, null);
            try
            {
                // CreatedUtc is written to both time columns so they start equal in the row.
                Cmd(c, t, "INSERT INTO Spaces(Id, Name, Color, Icon, SortOrder, CreatedUtc, UpdatedUtc) VALUES ($i,$n,$c,$ic,$o,$t,$t);",
                    ("$i", space.Id.ToString()), ("$n", name), ("$c", color), ("$ic", icon), ("$o", max), ("$t", TimeText(space.CreatedUtc))).ExecuteNonQuery();
            }
            catch (SqliteException e) when (IsConstraint(e))
            {
                // The exception leaves Run before Commit, so nothing from this call is saved.
                throw new DuplicateSpaceNameException(name);
            }
            return space;
        });
    }

    /// <summary>
    /// An unknown id updates no row and raises nothing; a clash with another space's name becomes
    /// DuplicateSpaceNameException.
    /// </summary>
    public void RenameSpace(Guid id, string name)
    {
        name = name.Trim();
        Run((c, t) =>
        {
            try
            {
                Cmd(c, t, "UPDATE Spaces SET Name=$n, UpdatedUtc=$t WHERE Id=$i;", ("$n", name), ("$t", TimeText(Now)), ("$i", id.ToString())).ExecuteNonQuery();
            }
            catch (SqliteException e) when (IsConstraint(e))
            {
                throw new DuplicateSpaceNameException(name);
            }
        });
    }

    public void SetSpaceMarker(Guid id, string? color, string? icon) => Run((c, t) => Cmd(c, t, "UPDATE Spaces SET Color=$c, Icon=$ic, UpdatedUtc=$t WHERE Id=$i;", ("$c", color), ("$ic", icon), ("$t", TimeText(Now)), ("$i", id.ToString())).ExecuteNonQuery());

    /// <summary>
    /// Each id's list index becomes its SortOrder; spaces not listed keep their old values, and ids
    /// that match no row are skipped by the UPDATE.
    /// </summary>
    public void SetSpaceOrder(IReadOnlyList<Guid> orderedIds) => Run((c, t) =>
    {
        for (var i = 0; i < orderedIds.Count; i++)
        {
            Cmd(c, t, "UPDATE Spaces SET SortOrder=$o WHERE Id=$i;", ("$o", i), ("$i", orderedIds[i].ToString())).ExecuteNonQuery();
        }
    });

    /// <summary>
    /// No DeletedUtc filter, so a soft-deleted space is returned as well.
    /// </summary>
    public Space? GetSpace(Guid id) => Read(c =>
    {
        using var r = Cmd(c, null, $"SELECT {SpaceColumns} FROM Spaces s WHERE s.Id=$i;", ("$i", id.ToString())).ExecuteReader();
        return r.Read() ? ReadSpace(r) : null;
    });

    public IReadOnlyList<SpaceSummary> ListActiveSpaces() => ListSpaces(deleted: false);
    public IReadOnlyList<SpaceSummary> ListDeletedSpaces() => ListSpaces(deleted: true);

    /// <summary>
    /// One query serves both lists. Active spaces sort by SortOrder and then case-insensitively by
    /// name; deleted spaces sort by most recent deletion first.
    /// </summary>
    private IReadOnlyList<SpaceSummary> ListSpaces(bool deleted) => Read(c =>
    {
        var list = new List<SpaceSummary>();
        // The correlated COUNT counts every link of the space and is read at index 8, after the
        // eight SpaceColumns.
        using var r = Cmd(c, null, $"SELECT {SpaceColumns}, (SELECT COUNT(*) FROM SpaceItems si WHERE si.SpaceId = s.Id) " +
                                    $"FROM Spaces s WHERE s.DeletedUtc IS {(deleted ? "NOT " : "")}NULL " +
                                    $"ORDER BY {(deleted ? "s.DeletedUtc DESC" : "s.SortOrder, s.Name COLLATE NOCASE")};").ExecuteReader();
        while (r.Read())
        {
            list.Add(new SpaceSummary(ReadSpace(r), r.GetInt32(8)));
        }
        return list;
    });

    /// <summary>
    /// The DeletedUtc IS NULL guard keeps the first deletion time on repeated calls, so the purge
    /// cutoff is not pushed back. Links and snippets stay in place, so RestoreSpace can bring the
    /// space back whole.
    /// </summary>
    public void SoftDeleteSpace(Guid id) => Run((c, t) =>
        Cmd(c, t, "UPDATE Spaces SET DeletedUtc=$t, UpdatedUtc=$t WHERE Id=$i AND DeletedUtc IS NULL;", ("$t", TimeText(Now)), ("$i", id.ToString())).ExecuteNonQuery());

    /// <summary>
    /// Returns the name actually given back to the space, which may differ from the stored name if
    /// an active space took it in the meantime.
    /// </summary>
    public string RestoreSpace(Guid id)
    {
        return Run((c, t) =>
        {
            var name = (string)Cmd(c, t, "SELECT Name FROM Spaces WHERE Id=$i;", ("$i", id.ToString())).ExecuteScalar()!;
            var candidate = name;
            var suffix = 1;
            // Compares case-insensitively against active spaces only; the space being restored is
            // still deleted, so it never conflicts with itself.
            while (Convert.ToInt32(Cmd(c, t,
                "SELECT COUNT(*) FROM Spaces WHERE Name=$n COLLATE NOCASE AND DeletedUtc IS NULL;",
                ("$n", candidate)).ExecuteScalar()) > 0)
            {
                // suffix++ == 1 is true only on the first pass. For name "Notes" with "Notes" and
                // "Notes (restored)" both active, the loop tries "Notes (restored)" and then, with
                // suffix now 3, "Notes (restored 2)", which is returned.
                candidate = suffix++ == 1 ? name + " (restored)" : $"{name} (restored {suffix - 1})";
            }
            // The restored space goes to the end of the active order, computed in the same
            // statement.
            Cmd(c, t, "UPDATE Spaces SET Name=$n, DeletedUtc=NULL, UpdatedUtc=$t, SortOrder=(SELECT COALESCE(MAX(SortOrder),-1)+1 FROM Spaces WHERE DeletedUtc IS NULL) WHERE Id=$i;",
                ("$n", candidate), ("$t", TimeText(Now)), ("$i", id.ToString())).ExecuteNonQuery();
            return candidate;
        });
    }

    public void PurgeSpace(Guid id) => Run((c, t) => PurgeSpaceCore(c, t, id));

    /// <summary>
    /// Returns how many spaces were found and purged; deletedBefore is compared against the stored
    /// DeletedUtc text.
    /// </summary>
    public int PurgeExpiredSpaces(DateTimeOffset deletedBefore) => Run((c, t) =>
    {
        var ids = new List<Guid>();
        // Ids are gathered and the reader disposed before any purge runs, so no delete happens
        // while a reader is open.
        using (var r = Cmd(c, t, "SELECT Id FROM Spaces WHERE DeletedUtc IS NOT NULL AND DeletedUtc < $cut;", ("$cut", TimeText(deletedBefore))).ExecuteReader())
        {
            while (r.Read()) ids.Add(Guid.Parse(r.GetString(0)));
        }
        foreach (var id in ids)
        {
            PurgeSpaceCore(c, t, id);
        }
        return ids.Count;
    });

    /// <summary>
    /// The linked resource ids must be read before the links are deleted, because afterwards
    /// nothing records which resources the space held. Links go first, then the space, then each
    /// resource that no other link still points to.
    /// </summary>
    private static void PurgeSpaceCore(SqliteConnection c, SqliteTransaction t, Guid id)
    {
        var resourceIds = new List<string>();
        using (var r = Cmd(c, t, "SELECT ResourceId FROM SpaceItems WHERE SpaceId=$i;", ("$i", id.ToString())).ExecuteReader())
        {
            while (r.Read()) resourceIds.Add(r.GetString(0));
        }
        Cmd(c, t, "DELETE FROM SpaceItems WHERE SpaceId=$i;", ("$i", id.ToString())).ExecuteNonQuery();
        Cmd(c, t, "DELETE FROM Spaces WHERE Id=$i;", ("$i", id.ToString())).ExecuteNonQuery();
        foreach (var rid in resourceIds)
        {
            // A link from a soft-deleted space still counts as a reference here, so such a
            // resource survives.
            DeleteResourceIfUnreferenced(c, t, rid);
        }
    }

    /// <summary>
    /// The existence check and the delete are one statement; the result is true when a row was
    /// removed.
    /// </summary>
    private static bool DeleteResourceIfUnreferenced(SqliteConnection c, SqliteTransaction t, string resourceId)
        => Cmd(c, t, "DELETE FROM Resources WHERE Id=$i AND NOT EXISTS (SELECT 1 FROM SpaceItems WHERE ResourceId=$i);",
            ("$i", resourceId)).ExecuteNonQuery() > 0;

    // ---------- Snippets ----------

    private static Snippet ReadSnippet(SqliteDataReader r) => new(
        Guid.Parse(r.GetString(0)),
        Guid.Parse(r.GetString(1)),
        TextOrNull(r.GetValue(2)),
        TextOrNull(r.GetValue(3)),
        r.GetString(4),
        r.GetInt32(5),
        TimeOrNull(r.GetValue(6))!.Value,
        TimeOrNull(r.GetValue(7))!.Value,
        r.GetInt32(8) != 0);

    /// <summary>Plain-text notes are trimmed; code is kept byte-for-byte.</summary>
    private static string? Clean(string? text) => string.IsNullOrWhiteSpace(text) ? null : text.Trim();

    /// <summary>
    /// Ordered by SortOrder, then by creation time for equal orders.
    /// </summary>
    public IReadOnlyList<Snippet> ListSnippets(Guid spaceId) => Read(c =>
    {
        var list = new List<Snippet>();
        using var r = Cmd(c, null,
            $"SELECT {SnippetColumns} FROM Snippets WHERE SpaceId=$s ORDER BY SortOrder, CreatedUtc;",
            ("$s", spaceId.ToString())).ExecuteReader();
        while (r.Read())
        {
            list.Add(ReadSnippet(r));
        }
        return list;
    });

    /// <summary>
    /// Title and label go through Clean, while the body is stored exactly as given.
    /// </summary>
    public Snippet AddSnippet(Guid spaceId, string? title, string? label, string body, bool isCode = false) => Run((c, t) =>
    {
        // The SortOrder of 0 is a placeholder; the INSERT computes the real value, the next after
        // the space's highest snippet order, or 0 for the first.
        var snippet = new Snippet(Guid.NewGuid(), spaceId, Clean(title), Clean(label), body, 0, Now, Now, isCode);
        Cmd(c, t, "INSERT INTO Snippets(Id, SpaceId, Title, Label, Body, SortOrder, CreatedUtc, UpdatedUtc, IsCode) VALUES ($i,$s,$ti,$la,$b,(SELECT COALESCE(MAX(SortOrder),-1)+1 FROM Snippets WHERE SpaceId=$s),$t,$t,$ic);",
            ("$i", snippet.Id.ToString()), ("$s", spaceId.ToString()), ("$ti", snippet.Title), ("$la", snippet.Label), ("$b", body), ("$t", TimeText(Now)), ("$ic", isCode ? 1 : 0)).ExecuteNonQuery();
        Touch(c, t, spaceId);
        // Re-reads the row so the returned snippet carries the SortOrder the database actually
        // assigned.
        using var r = Cmd(c, t, $"SELECT {SnippetColumns} FROM Snippets WHERE Id=$i;", ("$i", snippet.Id.ToString())).ExecuteReader();
        r.Read();
        return ReadSnippet(r);
    });

    public bool UpdateSnippet(Guid snippetId, string? title, string? label, string body, bool isCode = false) => Run((c, t) =>
    {
        // Zero affected rows means the snippet does not exist; the method then returns false and
        // touches no space.
        if (Cmd(c, t, "UPDATE Snippets SET Title=$ti, Label=$la, Body=$b, IsCode=$ic, UpdatedUtc=$t WHERE Id=$i;",
            ("$ti", Clean(title)), ("$la", Clean(label)), ("$b", body), ("$ic", isCode ? 1 : 0), ("$t", TimeText(Now)), ("$i", snippetId.ToString())).ExecuteNonQuery() == 0)
        {
            return false;
        }
        // The subquery finds the owning space, so the caller does not need to pass its id.
        Cmd(c, t, "UPDATE Spaces SET UpdatedUtc=$t WHERE Id=(SELECT SpaceId FROM Snippets WHERE Id=$i);",
            ("$t", TimeText(Now)), ("$i", snippetId.ToString())).ExecuteNonQuery();
        return true;
    });

    /// <summary>
    /// Returns the deleted snippet so a caller can hand it to RestoreSnippet, or null when the id
    /// is unknown.
    /// </summary>
    public Snippet? RemoveSnippet(Guid snippetId) => Run((c, t) =>
    {
        Snippet? snippet;
        // The reader's block ends before the DELETE, so it is closed first.
        using (var r = Cmd(c, t, $"SELECT {SnippetColumns} FROM Snippets WHERE Id=$i;", ("$i", snippetId.ToString())).ExecuteReader())
        {
            if (!r.Read()) return null;
            snippet = ReadSnippet(r);
        }
        Cmd(c, t, "DELETE FROM Snippets WHERE Id=$i;", ("$i", snippetId.ToString())).ExecuteNonQuery();
        Touch(c, t, snippet.SpaceId);
        return snippet;
    });

    /// <summary>
    /// Re-inserts with the snapshot's own id, SortOrder and timestamps. INSERT OR IGNORE leaves any
    /// existing row with that id unchanged, yet the space is still touched.
    /// </summary>
    public void RestoreSnippet(Snippet s) => Run((c, t) =>
    {
        Cmd(c, t, "INSERT OR IGNORE INTO Snippets(Id, SpaceId, Title, Label, Body, SortOrder, CreatedUtc, UpdatedUtc, IsCode) VALUES ($i,$s,$ti,$la,$b,$o,$cr,$up,$ic);",
            ("$i", s.Id.ToString()), ("$s", s.SpaceId.ToString()), ("$ti", s.Title), ("$la", s.Label), ("$b", s.Body), ("$o", s.SortOrder), ("$cr", TimeText(s.CreatedUtc)), ("$up", TimeText(s.UpdatedUtc)), ("$ic", s.IsCode ? 1 : 0)).ExecuteNonQuery();
        Touch(c, t, s.SpaceId);
    });

    /// <summary>
    /// The SpaceId condition limits the update to snippets of this space; ids from other spaces are
    /// skipped.
    /// </summary>
    public void SetSnippetOrder(Guid spaceId, IReadOnlyList<Guid> orderedIds) => Run((c, t) =>
    {
        for (var i = 0; i < orderedIds.Count; i++)
        {
            Cmd(c, t, "UPDATE Snippets SET SortOrder=$o WHERE Id=$i AND SpaceId=$s;", ("$o", i), ("$i", orderedIds[i].ToString()), ("$s", spaceId.ToString())).ExecuteNonQuery();
        }
    });

    /// <summary>
    /// Whitespace-only or null text clears the context to NULL; anything else is stored trimmed.
    /// </summary>
    public void SetContext(Guid resourceId, string? text) => Run((c, t) =>
        Cmd(c, t, "UPDATE Resources SET Context=$x WHERE Id=$i;", ("$x", Clean(text)), ("$i", resourceId.ToString())).ExecuteNonQuery());

    /// <summary>
    /// A blank title is ignored, and the Kind='url' condition means file and folder names are never
    /// changed here.
    /// </summary>
    public void RenameLink(Guid resourceId, string title)
    {
        var name = title.Trim();
        if (name.Length == 0) return;
        Run((c, t) => Cmd(c, t, "UPDATE Resources SET Name=$n WHERE Id=$i AND Kind='url';",
            ("$n", name), ("$i", resourceId.ToString())).ExecuteNonQuery());
    }

    /// <summary>
    /// Listed resources take positions 0 to n-1; every other item of the space follows in its
    /// previous order. Example: items A, B, C, D and the list [C, A] give C=0, A=1, B=2, D=3.
    /// </summary>
    public void SetItemOrder(Guid spaceId, IReadOnlyList<Guid> orderedResourceIds) => Run((c, t) =>
    {
        // Unlisted items start numbering right after the listed count.
        var position = orderedResourceIds.Count;
        var allSorted = new List<string>();
        using (var r = Cmd(c, t, "SELECT ResourceId FROM SpaceItems WHERE SpaceId=$s ORDER BY SortOrder, AddedUtc;", ("$s", spaceId.ToString())).ExecuteReader())
        {
            while (r.Read()) allSorted.Add(r.GetString(0));
        }
        // String form matches the ResourceId text read from SpaceItems.
        var listed = orderedResourceIds.Select(x => x.ToString()).ToHashSet();
        for (var i = 0; i < orderedResourceIds.Count; i++)
        {
            Cmd(c, t, "UPDATE SpaceItems SET SortOrder=$o WHERE SpaceId=$s AND ResourceId=$r;",
                ("$o", i), ("$s", spaceId.ToString()), ("$r", orderedResourceIds[i].ToString())).ExecuteNonQuery();
        }
        foreach (var id in allSorted.Where(x => !listed.Contains(x)))
        {
            Cmd(c, t, "UPDATE SpaceItems SET SortOrder=$o WHERE SpaceId=$s AND ResourceId=$r;",
                ("$o", position++), ("$s", spaceId.ToString()), ("$r", id)).ExecuteNonQuery();
        }
    });

    /// <summary>
    /// Columns 0 to 3 are the link's own fields, column 4 counts how many active spaces link the
    /// same resource, and the resource starts at column 5.
    /// </summary>
    public IReadOnlyList<SpaceItem> ListItems(Guid spaceId) => Read(c =>
    {
        var list = new List<SpaceItem>();
        using var r = Cmd(c, null,
            $"SELECT si.SpaceId, si.Label, si.SortOrder, si.AddedUtc, " +
            $"(SELECT COUNT(*) FROM SpaceItems x JOIN Spaces sx ON sx.Id = x.SpaceId WHERE x.ResourceId = r.Id AND sx.DeletedUtc IS NULL), {ResourceColumns} " +
            $"FROM SpaceItems si JOIN Resources r ON r.Id = si.ResourceId WHERE si.SpaceId = $i ORDER BY si.SortOrder, si.AddedUtc;",
            ("$i", spaceId.ToString())).ExecuteReader();
        while (r.Read())
        {
            list.Add(new SpaceItem(Guid.Parse(r.GetString(0)), ReadResource(r, 5), TextOrNull(r.GetValue(1)), r.GetInt32(2), TimeOrNull(r.GetValue(3))!.Value, r.GetInt32(4)));
        }
        return list;
    });

    public Resource? GetResource(Guid id) => Read(c => GetResourceCore(c, null, id.ToString()));

    /// <summary>
    /// t may be null for callers outside a transaction, such as GetResource.
    /// </summary>
    private static Resource? GetResourceCore(SqliteConnection c, SqliteTransaction? t, string id)
    {
        using var r = Cmd(c, t, $"SELECT {ResourceColumns} FROM Resources r WHERE r.Id=$i;",
            ("$i", id)).ExecuteReader();
        return r.Read() ? ReadResource(r) : null;
    }

    /// <summary>
    /// The where fragment is placed into the SQL text, so callers pass fixed fragments and bind
    /// every value through args; LIMIT 1 takes the first match only.
    /// </summary>
    private static Resource? FindResource(SqliteConnection c, SqliteTransaction t, string where, params (string, object?)[] args)
    {
        using var r = Cmd(c, t, $"SELECT {ResourceColumns} FROM Resources r WHERE {where} LIMIT 1;", args).ExecuteReader();
        return r.Read() ? ReadResource(r) : null;
    }

    /// <summary>
    /// Matches the new item against stored rows, then either inserts a resource or refreshes the
    /// matched one, and finally links it to the space, all in one transaction.
    /// </summary>
    public AddOutcome AddIdentityResource(Guid spaceId, NewResource n) => Run((c, t) =>
    {
        // Computed once and used both for the lookup and for any stored row.
        var pathKey = PathKeys.From(n.Path);

        // Strong identity wins; otherwise an exact PathKey row is reused only when its identity is missing.
        Resource? existing = null;
        // Identity lookup runs only when both parts are known.
        if (n.NativeId != null && n.VolumeId != null)
        {
            existing = FindResource(c, t, "r.VolumeId=$v AND r.NativeId=$n", ("$v", n.VolumeId), ("$n", n.NativeId));
        }
        if (existing == null)
        {
            var samePath = FindResource(c, t, "r.PathKey=$p AND r.Kind<>'url'", ("$p", pathKey));
            // Taken together, the first two tests accept any same-path row with no stored
            // NativeId, whether or not the new item has one. A row that already holds a different
            // NativeId is adopted only when it is Changed and of the same kind; otherwise a new
            // row is inserted.
            if (samePath != null &&
                ((samePath.NativeId == null && n.NativeId == null) ||
                 (samePath.NativeId == null && n.NativeId != null) ||
                 // A changed row of the same kind may be adopted; its identity columns are then refreshed.
                 (samePath.State == ResourceState.Changed && samePath.Kind == n.Kind)))
            {
                existing = samePath;
            }
        }

        var wasNew = existing == null;
        Resource res;
        if (existing == null)
        {
            // A new row gets StateChangedUtc only when it starts in a state other than Available,
            // and LastVerifiedUtc only when it starts Available.
            res = new Resource(Guid.NewGuid(), n.Kind, n.Name, n.Path, pathKey, n.VolumeId, n.NativeId,
                n.IdentityVersion, n.IdentityJson, null, null, n.InitialState, n.InitialStateReason,
                false, n.InitialState != ResourceState.Available ? Now : null,
                n.InitialState == ResourceState.Available ? Now : null, Now, null);
            InsertResource(c, t, res);
        }
        else
        {
            // Follow the item wherever it is: refresh the path and mark it available.
            Cmd(c, t, "UPDATE Resources SET Name=$nm, Path=$p, PathKey=$pk, VolumeId=$v, NativeId=$n, IdentityVersion=$iv, IdentityJson=$ij, State='available', StateReason=NULL, StateChangedUtc=$t, LastVerifiedUtc=$t WHERE Id=$i;",
                ("$nm", n.Name), ("$p", n.Path), ("$pk", pathKey), ("$v", n.VolumeId), ("$n", n.NativeId), ("$iv", n.IdentityVersion), ("$ij", n.IdentityJson), ("$t", TimeText(Now)), ("$i", existing.Id.ToString())).ExecuteNonQuery();
            // Re-reads the row so the outcome reflects the refreshed columns rather than the stale
            // match.
            res = GetResourceCore(c, t, existing.Id.ToString())!;
        }

        // Link returns true when the resource was already in this space and false when this call
        // created the link.
        var added = Link(c, t, spaceId, res.Id);
        return new AddOutcome(res, wasNew, added);
    });

    /// <summary>
    /// Rows are matched on urlKey alone; an existing row is reused as stored, so the url and title
    /// passed in are not written to it.
    /// </summary>
    public AddOutcome AddUrl(Guid spaceId, string url, string urlKey, string title) => Run((c, t) =>
    {
        var existing = FindResource(c, t, "r.UrlKey=$k AND r.Kind='url'", ("$k", urlKey));
        var wasNew = existing == null;
        var res = existing ?? new Resource(Guid.NewGuid(), ResourceKind.Url, title, null, null, null, null,
            null, null, url, urlKey, ResourceState.Available, null, false, null, null, Now, null);
        if (wasNew) InsertResource(c, t, res);

        var added = Link(c, t, spaceId, res.Id);
        return new AddOutcome(res, wasNew, added);
    });

    /// <summary>
    /// Converts the kind and state to their stored words, TrustPath to 0/1, and absent times to
    /// NULL.
    /// </summary>
    private static void InsertResource(SqliteConnection c, SqliteTransaction t, Resource r)
        => Cmd(c, t, "INSERT INTO Resources(Id, Kind, Name, Path, PathKey, VolumeId, NativeId, IdentityVersion, IdentityJson, Url, UrlKey, State, StateReason, TrustPath, StateChangedUtc, LastVerifiedUtc, CreatedUtc, Context) VALUES ($id,$k,$n,$p,$pk,$v,$nid,$iv,$ij,$u,$uk,$s,$sr,$tp,$sc,$lv,$cr,$cx);",
            ("$id", r.Id.ToString()), ("$k", KindText(r.Kind)), ("$n", r.Name), ("$p", r.Path), ("$pk", r.PathKey), ("$v", r.VolumeId), ("$nid", r.NativeId), ("$iv", r.IdentityVersion), ("$ij", r.IdentityJson), ("$u", r.Url), ("$uk", r.UrlKey), ("$s", StateText(r.State)), ("$sr", r.StateReason), ("$tp", r.TrustPath ? 1 : 0), ("$sc", r.StateChangedUtc is { } sc ? TimeText(sc) : null), ("$lv", r.LastVerifiedUtc is { } lv ? TimeText(lv) : null), ("$cr", TimeText(r.CreatedUtc)), ("$cx", r.Context)).ExecuteNonQuery();

    /// <summary>
    /// Bumps the space's UpdatedUtc.
    /// </summary>
    private void Touch(SqliteConnection c, SqliteTransaction t, Guid spaceId)
        => Cmd(c, t, "UPDATE Spaces SET UpdatedUtc=$t WHERE Id=$i;", ("$t", TimeText(Now)), ("$i", spaceId.ToString())).ExecuteNonQuery();

    /// <summary>
    /// Returns true without writing when the link exists. A new link goes to the end of the space's
    /// item order, 0 for an empty space, and touches the space.
    /// </summary>
    private bool Link(SqliteConnection c, SqliteTransaction t, Guid spaceId, Guid resourceId)
    {
        if (Convert.ToInt32(Cmd(c, t, "SELECT COUNT(*) FROM SpaceItems WHERE SpaceId=$s AND ResourceId=$r;",
            ("$s", spaceId.ToString()), ("$r", resourceId.ToString())).ExecuteScalar()) > 0)
        {
            return true;
        }
        Cmd(c, t, "INSERT INTO SpaceItems(SpaceId, ResourceId, SortOrder, AddedUtc) VALUES ($s,$r,(SELECT COALESCE(MAX(SortOrder),-1)+1 FROM SpaceItems WHERE SpaceId=$s),$t);",
            ("$s", spaceId.ToString()), ("$r", resourceId.ToString()), ("$t", TimeText(Now))).ExecuteNonQuery();
        Touch(c, t, spaceId);
        return false;
    }

    public void AddExistingToSpace(Guid spaceId, Guid resourceId) => Run((c, t) => Link(c, t, spaceId, resourceId));
    /// <summary>
    /// Whitespace-only labels clear the label; other labels are stored untrimmed.
    /// </summary>
    public void SetLabel(Guid spaceId, Guid resourceId, string? label) => Run((c, t) => Cmd(c, t, "UPDATE SpaceItems SET Label=$l WHERE SpaceId=$s AND ResourceId=$r;", ("$l", string.IsNullOrWhiteSpace(label) ? null : label), ("$s", spaceId.ToString()), ("$r", resourceId.ToString())).ExecuteNonQuery());

    /// <summary>
    /// Returns null when the resource or the link is missing. Otherwise it deletes the link,
    /// deletes the resource if no other link remains, and returns a snapshot that UndoRemove can
    /// replay.
    /// </summary>
    public RemovedItemSnapshot? RemoveFromSpace(Guid spaceId, Guid resourceId) => Run((c, t) =>
    {
        var resource = GetResourceCore(c, t, resourceId.ToString());
        if (resource == null)
        {
            return null;
        }
        using var r = Cmd(c, t, "SELECT Label, SortOrder, AddedUtc FROM SpaceItems WHERE SpaceId=$s AND ResourceId=$r;",
            ("$s", spaceId.ToString()), ("$r", resourceId.ToString())).ExecuteReader();
        if (!r.Read())
        {
            return null;
        }
        var label = TextOrNull(r.GetValue(0));
        var sortOrder = r.GetInt32(1);
        var added = TimeOrNull(r.GetValue(2))!.Value;
        // Closed explicitly because the using declaration would keep the reader open until the
        // lambda ends, across the DELETE statements below.
        r.Close();

        Cmd(c, t, "DELETE FROM SpaceItems WHERE SpaceId=$s AND ResourceId=$r;",
            ("$s", spaceId.ToString()), ("$r", resourceId.ToString())).ExecuteNonQuery();
        var deleted = DeleteResourceIfUnreferenced(c, t, resourceId.ToString());
        Touch(c, t, spaceId);
        return new RemovedItemSnapshot(spaceId, resource, label, sortOrder, added, deleted);
    });

    /// <summary>If the resource row was deleted while unlinked and another space has since added the
    /// same filesystem identity or URL key, restoring the link points at that winner instead of
    /// violating the unique index.</summary>
    public void UndoRemove(RemovedItemSnapshot snapshot) => Run((c, t) =>
    {
        var resourceId = snapshot.Resource.Id;
        // The resource row is recreated only when this removal deleted it and no row with its id
        // has come back since.
        if (snapshot.ResourceWasDeleted && GetResourceCore(c, t, resourceId.ToString()) == null)
        {
            try
            {
                InsertResource(c, t, snapshot.Resource);
            }
            catch (SqliteException e) when (IsConstraint(e))
            {
                // URL resources are matched by UrlKey; others by volume and native id or by
                // PathKey, the identity fields the constraint may have hit. If no such row is
                // found the original error is rethrown.
                var winner = snapshot.Resource.Kind == ResourceKind.Url
                    ? FindResource(c, t, "r.UrlKey=$k", ("$k", snapshot.Resource.UrlKey))
                    : FindResource(c, t, "(r.VolumeId=$v AND r.NativeId=$n) OR r.PathKey=$p",
                        ("$v", snapshot.Resource.VolumeId), ("$n", snapshot.Resource.NativeId), ("$p", snapshot.Resource.PathKey));
                if (winner == null) throw;
                resourceId = winner.Id;
            }
        }

        // Restores the original label, position and added time; INSERT OR IGNORE leaves an
        // existing link untouched.
        Cmd(c, t, "INSERT OR IGNORE INTO SpaceItems(SpaceId, ResourceId, Label, SortOrder, AddedUtc) VALUES ($s,$r,$l,$o,$a);",
            ("$s", snapshot.SpaceId.ToString()), ("$r", resourceId.ToString()), ("$l", snapshot.Label), ("$o", snapshot.SortOrder), ("$a", TimeText(snapshot.AddedUtc))).ExecuteNonQuery();
    });

    public void SetTrustPath(Guid resourceId, bool trust) => Run((c, t) => Cmd(c, t, "UPDATE Resources SET TrustPath=$v WHERE Id=$i;", ("$v", trust ? 1 : 0), ("$i", resourceId.ToString())).ExecuteNonQuery());

    /// <summary>
    /// Returns false when the resource is missing or when the update hits a constraint; in both
    /// cases nothing is saved.
    /// </summary>
    public bool ApplyResolution(Guid resourceId, ResolutionApplication a)
    {
        try
        {
            return Run((c, t) =>
            {
                var r = GetResourceCore(c, t, resourceId.ToString());
                if (r == null)
                {
                    return false;
                }

                // Commit the full followed identity/path/name together.
                var newPath = a.NewPath ?? r.Path;
                // A change of reason alone also counts as a state change.
                var stateChanged = r.State != a.State || r.StateReason != a.Reason;
                var pathChanged = a.NewPath != null && !string.Equals(a.NewPath, r.Path, StringComparison.Ordinal);

                // State and reason are always written; $t and $i are always bound even when no SET
                // clause uses $t.
                var sets = new List<string> { "State=$s", "StateReason=$sr" };
                var args = new List<(string, object?)>
                {
                    ("$s", StateText(a.State)), ("$sr", a.Reason), ("$t", TimeText(Now)), ("$i", resourceId.ToString()),
                };
                if (stateChanged) sets.Add("StateChangedUtc=$t");
                if (a.MarkVerified) sets.Add("LastVerifiedUtc=$t");
                // Path and PathKey are updated together so the key always matches the stored path.
                if (pathChanged)
                {
                    sets.Add("Path=$p"); sets.Add("PathKey=$pk");
                    args.Add(("$p", a.NewPath)); args.Add(("$pk", PathKeys.From(a.NewPath!)));
                }
                if (a.NewName != null && a.NewName != r.Name)
                {
                    sets.Add("Name=$nm"); args.Add(("$nm", a.NewName));
                }
                // All four identity columns are replaced together whenever NewIdentityJson is
                // given, including with null volume or native ids.
                if (a.NewIdentityJson != null)
                {
                    sets.Add("VolumeId=$v"); sets.Add("NativeId=$n"); sets.Add("IdentityVersion=$iv"); sets.Add("IdentityJson=$ij");
                    args.Add(("$v", a.NewVolumeId)); args.Add(("$n", a.NewNativeId)); args.Add(("$iv", a.NewIdentityVersion)); args.Add(("$ij", a.NewIdentityJson));
                }
                Cmd(c, t, "UPDATE Resources SET " + string.Join(", ", sets) + " WHERE Id=$i;", args.ToArray()).ExecuteNonQuery();

                // History is a local ledger of the last N entries.
                if (a.History is { } historyKind)
                {
                    AddHistory(c, t, resourceId, historyKind, r.Path, newPath);
                }
                else if (stateChanged)
                {
                    AddHistory(c, t, resourceId, ResourceHistoryKind.State, r.Path, r.Path);
                }
                return true;
            });
        }
        // A path or identity that already belongs to another resource violates the unique index;
        // the resolution is then skipped.
        catch (SqliteException e) when (IsConstraint(e))
        {
            return false;
        }
    }

    /// <summary>
    /// Each insert is followed by a trim that keeps the HistoryLimit rows with the highest Ids;
    /// adding a 21st entry deletes the lowest-Id row.
    /// </summary>
    private void AddHistory(SqliteConnection c, SqliteTransaction t, Guid resourceId, ResourceHistoryKind kind, string? oldPath, string? newPath)
    {
        Cmd(c, t, "INSERT INTO ResourceHistory(ResourceId, AtUtc, Kind, OldPath, NewPath) VALUES ($r,$t,$k,$o,$n);",
            ("$r", resourceId.ToString()), ("$t", TimeText(Now)), ("$k", HistoryText(kind)), ("$o", oldPath), ("$n", newPath)).ExecuteNonQuery();
        Cmd(c, t, "DELETE FROM ResourceHistory WHERE ResourceId=$r AND Id NOT IN (SELECT Id FROM ResourceHistory WHERE ResourceId=$r ORDER BY Id DESC LIMIT $l);",
            ("$r", resourceId.ToString()), ("$l", HistoryLimit)).ExecuteNonQuery();
    }

    /// <summary>
    /// Newest first by Id; unknown kind text reads back as State.
    /// </summary>
    public IReadOnlyList<ResourceHistoryEntry> GetHistory(Guid resourceId) => Read(c =>
    {
        var list = new List<ResourceHistoryEntry>();
        using var r = Cmd(c, null, "SELECT Id, AtUtc, Kind, OldPath, NewPath FROM ResourceHistory WHERE ResourceId=$r ORDER BY Id DESC;",
            ("$r", resourceId.ToString())).ExecuteReader();
        while (r.Read())
        {
            list.Add(new ResourceHistoryEntry(r.GetInt64(0), resourceId, TimeOrNull(r.GetValue(1))!.Value,
                r.GetString(2) switch
                {
                    "followed" => ResourceHistoryKind.Followed,
                    "confirmed" => ResourceHistoryKind.Confirmed,
                    "found_by_user" => ResourceHistoryKind.FoundByUser,
                    _ => ResourceHistoryKind.State,
                }, TextOrNull(r.GetValue(3)), TextOrNull(r.GetValue(4))));
        }
        return list;
    });

    /// <summary>
    /// Returns file and folder resources linked from at least one active space, or from the given
    /// space only. Example: with verifiedBefore set and includeNonAvailable true, a resource
    /// verified after the cutoff is still returned while its state is not available.
    /// </summary>
    public IReadOnlyList<Resource> ListResourcesToValidate(Guid? spaceId = null, DateTimeOffset? verifiedBefore = null, bool includeNonAvailable = true) => Read(c =>
    {
        var list = new List<Resource>();
        var where = spaceId is null
            ? "EXISTS (SELECT 1 FROM SpaceItems si JOIN Spaces s ON s.Id=si.SpaceId WHERE si.ResourceId=r.Id AND s.DeletedUtc IS NULL)"
            : "EXISTS (SELECT 1 FROM SpaceItems si JOIN Spaces s ON s.Id=si.SpaceId WHERE si.ResourceId=r.Id AND s.DeletedUtc IS NULL AND s.Id=$sp)";
        // Without verifiedBefore the filter is always true, and includeNonAvailable has no effect.
        var cutoff = verifiedBefore is null
            ? "1=1"
            : "(r.LastVerifiedUtc IS NULL OR r.LastVerifiedUtc < $vb" + (includeNonAvailable ? " OR r.State<>'available'" : "") + ")";
        var args = new List<(string, object?)>();
        if (spaceId is not null) args.Add(("$sp", spaceId.Value.ToString()));
        if (verifiedBefore is not null) args.Add(("$vb", TimeText(verifiedBefore.Value)));

        using var r = Cmd(c, null, $"SELECT {ResourceColumns} FROM Resources r WHERE r.Kind<>'url' AND {where} AND {cutoff};", args.ToArray()).ExecuteReader();
        while (r.Read())
        {
            list.Add(ReadResource(r));
        }
        return list;
    });

    /// <summary>
    /// Counts only needs_find and changed links in active spaces; spaces with none are absent from
    /// the dictionary rather than mapped to 0.
    /// </summary>
    public IReadOnlyDictionary<Guid, int> CountNeedingAttentionBySpace() => Read(c =>
    {
        var dict = new Dictionary<Guid, int>();
        using var r = Cmd(c, null, "SELECT si.SpaceId, COUNT(*) FROM SpaceItems si JOIN Resources r ON r.Id=si.ResourceId JOIN Spaces s ON s.Id=si.SpaceId WHERE s.DeletedUtc IS NULL AND r.State IN ('needs_find','changed') GROUP BY si.SpaceId;").ExecuteReader();
        while (r.Read())
        {
            dict[Guid.Parse(r.GetString(0))] = r.GetInt32(1);
        }
        return dict;
    });

    /// <summary>
    /// Lists active spaces only, in no defined order.
    /// </summary>
    public IReadOnlyList<Guid> SpacesContaining(Guid resourceId) => Read(c =>
    {
        var list = new List<Guid>();
        using var r = Cmd(c, null, "SELECT si.SpaceId FROM SpaceItems si JOIN Spaces s ON s.Id=si.SpaceId WHERE si.ResourceId=$r AND s.DeletedUtc IS NULL;", ("$r", resourceId.ToString())).ExecuteReader();
        while (r.Read())
        {
            list.Add(Guid.Parse(r.GetString(0)));
        }
        return list;
    });

    public StoreDiagnostics GetDiagnostics() => Read(c =>
    {
        // A null scalar counts as 0.
        int Count(string sql)
        {
            using var cmd = Cmd(c, null, sql);
            return Convert.ToInt32(cmd.ExecuteScalar() ?? 0);
        }
        return new StoreDiagnostics(
            Count("SELECT COUNT(*) FROM Spaces WHERE DeletedUtc IS NULL;"),
            Count("SELECT COUNT(*) FROM Spaces WHERE DeletedUtc IS NOT NULL;"),
            Count("SELECT COUNT(*) FROM Resources;"),
            Count("SELECT COUNT(*) FROM Resources WHERE State='available';"),
            Count("SELECT COUNT(*) FROM Resources WHERE State='unavailable';"),
            Count("SELECT COUNT(*) FROM Resources WHERE State='needs_find';"),
            Count("SELECT COUNT(*) FROM Resources WHERE State='changed';"),
            Count("SELECT COALESCE(MAX(Version),0) FROM SchemaMigrations;"));
    });

    /// <summary>
    /// A resource is an orphan only when no SpaceItems row points to it, so resources linked only
    /// from soft-deleted spaces are not listed.
    /// </summary>
    public IReadOnlyList<Guid> FindOrphanResources() => Read(c =>
    {
        var list = new List<Guid>();
        using var r = Cmd(c, null, "SELECT Id FROM Resources r WHERE NOT EXISTS (SELECT 1 FROM SpaceItems WHERE ResourceId=r.Id);").ExecuteReader();
        while (r.Read())
        {
            list.Add(Guid.Parse(r.GetString(0)));
        }
        return list;
    });

    /// <summary>
    /// Uses the same orphan rule as FindOrphanResources and returns the number of rows deleted.
    /// </summary>
    public int RepairOrphans() => Run((c, t) => Cmd(c, t, "DELETE FROM Resources WHERE NOT EXISTS (SELECT 1 FROM SpaceItems WHERE ResourceId=Resources.Id);").ExecuteNonQuery());

    /// <summary>
    /// Returns the first result row of SQLite's integrity check, which is "ok" for a healthy
    /// database.
    /// </summary>
    public string IntegrityCheck() => Read(c => (string)Cmd(c, null, "PRAGMA integrity_check;").ExecuteScalar()!);

    /// <summary>
    /// Counts the rows SQLite's foreign key check reports, one per violating row.
    /// </summary>
    public int ForeignKeyViolationCount() => Read(c =>
    {
        var n = 0;
        using var r = Cmd(c, null, "PRAGMA foreign_key_check;").ExecuteReader();
        while (r.Read()) n++;
        return n;
    });

    /// <summary>
    /// Clears and refills the index in one transaction, so a failure leaves the previous index. Ids
    /// are stored without dashes, the form Search parses back with "N". Deleted spaces and their
    /// content are indexed too; Search filters them out.
    /// </summary>
    public void RebuildSearchIndex() => Run((c, t) =>
    {
        Cmd(c, t, "DELETE FROM SearchIndex;").ExecuteNonQuery();
        Cmd(c, t, "INSERT INTO SearchIndex(EntityId, Title, Body, EntityKind) SELECT replace(Id,'-',''), Name, '', 'space' FROM Spaces;").ExecuteNonQuery();
        // A resource's body is its path, or its URL when it has no path, plus its context text.
        Cmd(c, t, "INSERT INTO SearchIndex(EntityId, Title, Body, EntityKind) SELECT replace(Id,'-',''), Name, trim(COALESCE(Path, Url, '') || ' ' || COALESCE(Context, '')), 'resource' FROM Resources;").ExecuteNonQuery();
        Cmd(c, t, "INSERT INTO SearchIndex(EntityId, Title, Body, EntityKind) SELECT replace(Id,'-',''), trim(COALESCE(Title, '') || ' ' || COALESCE(Label, '')), Body, 'snippet' FROM Snippets;").ExecuteNonQuery();
    });

    /// <summary>
    /// Sorted on every column so two dumps of equal indexes compare line for line.
    /// </summary>
    public IReadOnlyList<string> DumpSearchIndex() => Read(c =>
    {
        var list = new List<string>();
        using var r = Cmd(c, null, "SELECT EntityKind, EntityId, Title, Body FROM SearchIndex ORDER BY EntityKind, EntityId, Title, Body;").ExecuteReader();
        while (r.Read())
        {
            list.Add($"{r.GetString(0)}|{r.GetString(1)}|{r.GetString(2)}|{r.GetString(3)}");
        }
        return list;
    });

    public IReadOnlyList<SearchHit> Search(string userQuery, Guid? scopeSpaceId = null, int limit = 50) => Read(c =>
    {
        // The query goes to FTS through one bound MATCH parameter; it is never concatenated into SQL.
        var matchQuery = FtsQuery.Build(userQuery);
        var hits = new List<SearchHit>();
        if (matchQuery is null)
        {
            return hits;
        }
        var raw = new List<(string Kind, string Id, string Title, string Snippet)>();
        // snippet() highlights column 2, the Body, and bm25 weights the columns EntityId, Title,
        // Body and EntityKind as 0, 10, 1 and 0. Spaces rank first, then resources, then snippets,
        // each by relevance. Three times limit is fetched, 150 rows for the default 50, because
        // deleted and out-of-scope rows are dropped below while shared resources expand.
        using (var r = Cmd(c, null, "SELECT EntityKind, EntityId, Title, snippet(SearchIndex, 2, '[', ']', '...', 8) FROM SearchIndex WHERE SearchIndex MATCH $q ORDER BY CASE EntityKind WHEN 'space' THEN 0 WHEN 'resource' THEN 1 ELSE 2 END, bm25(SearchIndex, 0.0, 10.0, 1.0, 0.0) LIMIT $l;", ("$q", matchQuery), ("$l", limit * 3)).ExecuteReader())
        {
            while (r.Read())
            {
                raw.Add((r.GetString(0), r.GetString(1), r.GetString(2), r.GetString(3)));
            }
        }
        foreach (var (kind, id, title, snippet) in raw)
        {
            // Converts the dashless index id back to the dashed text stored in the other tables.
            var entityId = Guid.ParseExact(id, "N").ToString();
            if (kind == "resource")
            {
                // One hit per active space that links the resource, ordered by space SortOrder, so
                // a shared resource can appear several times.
                using var spacesReader = Cmd(c, null, "SELECT si.SpaceId FROM SpaceItems si JOIN Spaces s ON s.Id=si.SpaceId WHERE si.ResourceId=$r AND s.DeletedUtc IS NULL ORDER BY s.SortOrder;", ("$r", entityId)).ExecuteReader();
                while (spacesReader.Read())
                {
                    var spaceId = Guid.Parse(spacesReader.GetString(0));
                    if (scopeSpaceId != null && scopeSpaceId != spaceId) continue;
                    hits.Add(new SearchHit(SearchEntityKind.Resource, spaceId, Guid.Parse(entityId), title, snippet, null));
                }
            }
            else if (kind == "snippet")
            {
                // A snippet is listed only when its space exists and is active.
                using var rd = Cmd(c, null, "SELECT sn.SpaceId FROM Snippets sn JOIN Spaces s ON s.Id=sn.SpaceId WHERE sn.Id=$i AND s.DeletedUtc IS NULL;", ("$i", entityId)).ExecuteReader();
                if (rd.Read())
                {
                    var spaceId = Guid.Parse(rd.GetString(0));
                    if (scopeSpaceId != null && scopeSpaceId != spaceId) continue;
                    hits.Add(new SearchHit(SearchEntityKind.Snippet, spaceId, null, title, snippet, Guid.Parse(entityId)));
                }
            }
            else
            {
                var parsed = Guid.Parse(entityId);
                if (scopeSpaceId != null && scopeSpaceId != parsed) continue;
                if (Convert.ToInt32(Cmd(c, null, "SELECT COUNT(*) FROM Spaces WHERE Id=$i AND DeletedUtc IS NULL;", ("$i", entityId)).ExecuteScalar()) > 0)
                {
                    hits.Add(new SearchHit(SearchEntityKind.Space, parsed, null, title, snippet, null));
                }
            }
            // Checked after each index row, so one resource row can carry hits past limit: with
            // limit 2 and one hit already, a resource in three spaces ends with four.
            if (hits.Count >= limit) break;
        }
        return hits;
    });
}
