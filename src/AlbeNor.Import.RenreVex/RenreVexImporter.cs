/*
 * Imports a RenreVex vault, which is a SQLite database, by turning each Key into a Space that
 * holds the Key's files, links, notes and snippets. Preview and Import both go through WithCopy,
 * which copies the vault to a temporary file, opens the copy read-only and passes the connection
 * to a callback. Preview only counts rows, while Run creates the content. Run first reads the
 * column names of six tables, so a vault lacking an optional column still loads. It then walks the
 * Keys in order, applies the collected alias context lines and reorders the Spaces, and finally
 * only counts tags and lists unlinked items in the report.
 */
using System.Data;
using System.Data.Common;
using Microsoft.Data.Sqlite;
using AlbeNor.Core.Abstractions;
using AlbeNor.Core.Domain;
using AlbeNor.Core.Services;

namespace AlbeNor.Import.RenreVex;

public sealed class RenreVexImporter
{
    private readonly ISpaceStore store;
    private readonly ResourceService resources;
    private readonly IVolumeCatalog volumes;

    public RenreVexImporter(ISpaceStore store, ResourceService resources, IVolumeCatalog volumes)
    {
        this.store = store;
        this.resources = resources;
        this.volumes = volumes;
    }

    // RenreVex's vault: RENREVEX_VAULT_DIRECTORY, else %AppData%\Savr; null when no vault is there.
    public static string? DefaultVaultPath()
    {
        var dir = Environment.GetEnvironmentVariable("RENREVEX_VAULT_DIRECTORY");
        if (string.IsNullOrWhiteSpace(dir))
        {
            dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Savr");
        }
        var path = Path.Combine(dir, "savr.vault");
        return File.Exists(path) ? path : null;
    }

    // Counts the import would produce, without creating anything.
    public ImportPreview Preview(string vaultPath) => WithCopy(vaultPath, c => new ImportPreview(
        (int)Scalar(c, "SELECT COUNT(*) FROM Keys"),
        (int)Scalar(c, "SELECT COUNT(DISTINCT attachment_id) FROM KeyAttachments"),
        (int)Scalar(c, "SELECT COUNT(*) FROM Links WHERE id IN (SELECT link_id FROM KeyLinks)"),
        (int)Scalar(c, "SELECT COUNT(*) FROM Notes WHERE id IN (SELECT note_id FROM KeyNotes)"),
        (int)Scalar(c, "SELECT COUNT(*) FROM Snippets WHERE id IN (SELECT snippet_id FROM KeySnippets)"),
        (int)Scalar(c, "SELECT COUNT(*) FROM Tags"),
        (int)Scalar(c, "SELECT COUNT(*) FROM Attachments WHERE id NOT IN (SELECT attachment_id FROM KeyAttachments)"),
        (int)(Scalar(c, "SELECT COUNT(*) FROM Notes WHERE id NOT IN (SELECT note_id FROM KeyNotes)")
              + Scalar(c, "SELECT COUNT(*) FROM Snippets WHERE id NOT IN (SELECT snippet_id FROM KeySnippets)")
              + Scalar(c, "SELECT COUNT(*) FROM Links WHERE id NOT IN (SELECT link_id FROM KeyLinks)"))));

    /// <summary>
    /// Preview counts distinct attachment ids, but Run counts distinct resources returned by the
    /// store, so two attachments that resolve to one resource may show as two files here and one
    /// import plus one merged duplicate in the report.
    /// </summary>
    public ImportReport Import(string vaultPath) => WithCopy(vaultPath, Run);

    private ImportReport Run(SqliteConnection c)
    {
        var report = new ImportReport();
        var cols = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
        foreach (var t in new[] { "Keys", "Notes", "KeyAttachments", "KeyNotes", "KeySnippets", "KeyLinks" })
            cols[t] = Columns(c, t);

        // Optional columns: a table without the column reads the fallback instead.
        string Col(string table, string alias, string col, string fallback = "NULL") =>
            cols[table].Contains(col) ? $"{alias}.{col}" : fallback;

        // Active and deleted, both: a same-named Space in the recycle bin would collide on restore.
        var taken = new HashSet<string>(
            store.ListActiveSpaces().Concat(store.ListDeletedSpaces()).Select(s => s.Space.Name),
            StringComparer.OrdinalIgnoreCase);
        // Row layout is [0] id, [1] name, [2] notes, [3] color. A NULL sort_order becomes
        // 1000000000, so unordered Keys follow ordered ones. Without the column every Key sorts as
        // 0, which leaves the order by id.
        var keys = Rows(c, "SELECT k.id, k.name, " + Col("Keys", "k", "notes")
            + ", " + Col("Keys", "k", "color") + " FROM Keys k "
            + "ORDER BY COALESCE(" + Col("Keys", "k", "sort_order", "0") + ", 1000000000), k.id");

        // New Space ids in creation order, used at the end to append the new Spaces after the
        // existing ones.
        var created = new List<Guid>();
        var seenFiles = new HashSet<Guid>();          // ResourceIds already counted
        var contexts = new Dictionary<Guid, List<string>>();   // ResourceId -> Notes lines, in order

        foreach (var key in keys)
        {
            var keyId = (long)key[0];
            // Unique also reserves the name, so two Keys both named "Work" become "Work" and "Work
            // (from RenreVex)".
            var name = Unique(((string?)key[1] ?? "Untitled").Trim(), taken, report);
            var space = store.CreateSpace(name, NearestColor((string?)key[3]));
            created.Add(space.Id);
            report.SpacesCreated++;

            // The Key's own notes text becomes a non-code snippet titled "Notes"; text that is
            // whitespace only is skipped and not counted.
            if (((string?)key[2] ?? "").Trim() is { Length: > 0 } notes)
            {
                store.AddSnippet(space.Id, "Notes", null, notes, false);
                report.SnippetsImported++;
            }

            // Files first, then links, in query order; this list becomes the Space's item order
            // below.
            var resourceIds = new List<Guid>();

            // Files, then links, each in the user's order.
            foreach (var f in Rows(c,
                $"SELECT a.id, a.full_path, a.alias FROM KeyAttachments ka JOIN Attachments a ON a.id = ka.attachment_id "
                + $"WHERE ka.key_id = {keyId} ORDER BY COALESCE({Col("KeyAttachments", "ka", "sort_order", "0")}, 1000000000), ka.attached_utc, a.id"))
            {
                // f[1] is the full path and f[2] the alias the user gave it.
                var path = ((string?)f[1] ?? "").Trim();
                var outcome = AddFile(space.Id, path);
                // A null outcome means an empty or unparseable path; such a file gets no place in
                // the item order.
                if (outcome is null) { report.FilesNotRecognised++; continue; }
                // A resource already met, in this Key or an earlier one, is counted as a merged
                // duplicate but still goes into this Space's order; state counts are taken only on
                // first sight.
                if (!seenFiles.Add(outcome.Resource.Id)) report.FilesMergedDuplicates++;
                else
                {
                    report.FilesImported++;
                    if (outcome.Resource.State == ResourceState.NeedsFind)
                    { report.FilesUnavailable++; report.Unavailable.Add(name + ": " + outcome.Resource.Path); }
                    else if (outcome.Resource.State == ResourceState.Unavailable)
                    { report.FilesOffline++; report.Unavailable.Add(name + ": " + outcome.Resource.Path + " (drive not connected)"); }
                }
                resourceIds.Add(outcome.Resource.Id);
                // Trailing separators are trimmed so that a folder path such as "C:\Work\"
                // displays as "Work".
                var display = Path.GetFileName(path.TrimEnd('\\', '/'));
                var oldAlias = ((string?)f[2])?.Trim();
                // An alias is kept only when it differs from the file name: for "C:\x\budget.xlsx"
                // the alias "Budget" is kept, while "BUDGET.XLSX" is dropped.
                if (!string.IsNullOrEmpty(oldAlias) && !oldAlias.Equals(display, StringComparison.OrdinalIgnoreCase))
                {
                    if (!contexts.TryGetValue(outcome.Resource.Id, out var ls)) contexts[outcome.Resource.Id] = ls = new List<string>();
                    if (!ls.Contains(oldAlias)) ls.Add(oldAlias);
                }
            }

            foreach (var l in Rows(c,
                $"SELECT l.url, l.title FROM KeyLinks kl JOIN Links l ON l.id = kl.link_id "
                + $"WHERE kl.key_id = {keyId} ORDER BY COALESCE({Col("KeyLinks", "kl", "sort_order", "0")}, 1000000000), l.id"))
            {
                // l[0] is the URL and l[1] the title.
                var r = resources.AddUrl(space.Id, ((string?)l[0] ?? "").Trim(), (string?)l[1]);
                if (r.Invalid || r.Outcome is null) { report.LinksSkipped++; continue; }
                // A link that gives an outcome without creating anything is not counted as
                // imported, but it is still placed in the order.
                if (r.Outcome.Created) report.LinksImported++;
                resourceIds.Add(r.Outcome.Resource.Id);
            }

            // Distinct removes a resource repeated within one Key; a single item needs no
            // ordering.
            if (resourceIds.Count > 1)
                store.SetItemOrder(space.Id, resourceIds.Distinct().ToList());

            // Notes with a Key are ours; a Note with none is in the Orphans sweep below.
            foreach (var n in Rows(c,
                $"SELECT {Col("Notes", "n", "title")}, {Col("Notes", "n", "content_type")}, n.body "
                + $"FROM KeyNotes kn JOIN Notes n ON n.id = kn.note_id WHERE kn.key_id = {keyId} "
                + $"ORDER BY COALESCE({Col("KeyNotes", "kn", "sort_order", "0")}, 1000000000), n.id"))
                AddText(space.Id, (string?)n[0], (string?)n[1], (string?)n[2], report, false);

            // Rows from the snippet table pass snippetTable as true, so any language other than
            // plain marks them as code.
            foreach (var s in Rows(c,
                $"SELECT s.title, s.language, s.body FROM KeySnippets ks JOIN Snippets s ON s.id = ks.snippet_id "
                + $"WHERE ks.key_id = {keyId} ORDER BY COALESCE({Col("KeySnippets", "ks", "sort_order", "0")}, 1000000000), s.id"))
                AddText(space.Id, (string?)s[0], (string?)s[1], (string?)s[2], report, true);
        }

        // Context columns last, once a resource could have gained several Keys' worth.
        foreach (var (rid, lines) in contexts)
        {
            // Lines are joined in the order they were first seen across all Keys.
            store.SetContext(rid, string.Join(Environment.NewLine, lines));
            report.ContextsImported++;
        }

        // Existing Spaces first, then the new ones in Key order.
        if (created.Count > 1)
            store.SetSpaceOrder(store.ListActiveSpaces().Select(s => s.Space.Id)
                .Where(id => !created.Contains(id)).Concat(created).ToList());

        // Tags are only counted; none are imported.
        report.TagsDropped = (int)Scalar(c, "SELECT COUNT(*) FROM Tags");

        // Orphans last: items no Key links to are only listed in the report.
        report.OrphanFilesSkipped = (int)Scalar(c,
            "SELECT COUNT(*) FROM Attachments WHERE id NOT IN (SELECT attachment_id FROM KeyAttachments)");
        // NULL stands in for a title because Notes has no title column that is read
        // unconditionally here.
        foreach (var n in Rows(c, "SELECT NULL, body FROM Notes WHERE id NOT IN (SELECT note_id FROM KeyNotes) ORDER BY id"))
            AddOrphan((string?)n[0], (string?)n[1], report);
        foreach (var s in Rows(c, "SELECT title, body FROM Snippets WHERE id NOT IN (SELECT snippet_id FROM KeySnippets) ORDER BY id"))
            AddOrphan((string?)s[0], (string?)s[1], report);
        foreach (var l in Rows(c, "SELECT title, url FROM Links WHERE id NOT IN (SELECT link_id FROM KeyLinks) ORDER BY id"))
            AddOrphan((string?)l[0], (string?)l[1], report);

        return report;
    }

    // Null only when the path is empty or cannot be made a full path; a file that has gone is
    // still added, marked as needing attention or offline.
    private AddOutcome? AddFile(Guid spaceId, string path)
    {
        // AddPath is tried first; only when it gives no outcome is an identity-only record built
        // from the path.
        if (path.Length == 0) return null;
        var added = resources.AddPath(spaceId, path);
        if (added.Outcome is not null) return added.Outcome;
        string full;
        try { full = Path.GetFullPath(path); }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException) { return null; }
        bool reachable;
        // Any failure of the reachability check is treated as an unreachable root, so the file is
        // recorded as offline.
        try { reachable = volumes.IsRootReachable(full); } catch { reachable = false; }
        // Roots of length 3, such as "C:\", keep their separator, while "C:\Data\" becomes
        // "C:\Data".
        var trimmed = full.Length > 3 ? full.TrimEnd('\\', '/') : full;
        // For a root, GetFileName returns an empty string, so the recorded name falls back to the
        // trimmed path.
        var recorded = Path.GetFileName(trimmed);
        // A reachable drive whose file AddPath did not resolve gives NeedsFind, and an unreachable
        // drive gives Unavailable; Run counts these two states separately.
        return store.AddIdentityResource(spaceId, new NewResource(
            ResourceKind.File,
            string.IsNullOrEmpty(recorded) ? trimmed : recorded,
            full,
            InitialState: reachable ? ResourceState.NeedsFind : ResourceState.Unavailable,
            InitialStateReason: reachable ? StateReasons.ImportedUnresolved : StateReasons.DriveOffline));
    }

    // A Snippet needs a valid language; an empty or off-list type is a plain Note.
    private void AddText(Guid spaceId, string? title, string? type, string? body, ImportReport report, bool snippetTable)
    {
        // An empty body produces nothing and is not counted.
        if (string.IsNullOrWhiteSpace(body)) return;
        // "plain" is treated the same as no type, which leaves the language null.
        var lang = string.IsNullOrWhiteSpace(type) || type.Equals("plain", StringComparison.OrdinalIgnoreCase)
            ? null : type.Trim();
        // && binds before ||. Snippet rows with any language are code. Note rows are code only
        // when the language contains a code word: "text/x-python" is code, while "markdown" keeps
        // its language but is not code.
        var code = snippetTable && lang is not null || (!snippetTable && lang is not null && CodeWords.Any(w => lang.Contains(w, StringComparison.OrdinalIgnoreCase)));
        store.AddSnippet(spaceId, string.IsNullOrWhiteSpace(title) ? null : title.Trim(), lang, body, code);
        report.SnippetsImported++;
    }

    private static void AddOrphan(string? title, string? body, ImportReport report)
    {
        if (string.IsNullOrWhiteSpace(body)) return;
        // The output is indented two spaces per line: title "A" and body "x\ny" give "  A", "  x",
        // "  y". Only "\n" is replaced, so in "\r\n" endings the "\r" stays before the newline.
        var t = string.IsNullOrWhiteSpace(title) ? "" : "  " + title.Trim() + Environment.NewLine;
        report.OrphanTexts.Add(t + "  " + body.Trim().Replace("\n", "\n  "));
    }

    private static string Unique(string name, HashSet<string> taken, ImportReport report)
    {
        // HashSet.Add both tests and reserves the name in one step.
        if (taken.Add(name)) return name;
        report.SpacesRenamedForClash++;
        var candidate = name + " (from RenreVex)";
        // Numbering starts at 2 because the unnumbered suffix counts as the first copy: "Work",
        // then "Work (from RenreVex)", then "Work (from RenreVex 2)".
        for (var n = 2; !taken.Add(candidate); n++) candidate = $"{name} (from RenreVex {n})";
        return candidate;
    }

    // Map a hex colour to one of the Core's ten Colour Tokens: nearest by straight RGB distance.
    public static string? NearestColor(string? hex)
    {
        if (string.IsNullOrWhiteSpace(hex)) return null;
        // The leading '#' is optional; three-digit shorthand such as "#fff" fails the length check
        // and yields null.
        var h = hex.Trim().TrimStart('#');
        if (h.Length != 6 || !int.TryParse(h, System.Globalization.NumberStyles.HexNumber, null, out var v))
            return null;
        // For example "#6FA0D0" gives r=111, g=160, b=208, which is distance 0 from sky. OrderBy
        // is stable, so a tie goes to the earlier palette entry.
        var r = (v >> 16) & 255; var g = (v >> 8) & 255; var b = v & 255;
        return Palette.OrderBy(p => (p.R - r) * (p.R - r) + (p.G - g) * (p.G - g) + (p.B - b) * (p.B - b)).First().Token;
    }

    // -- Plumbing --------------------------------------------------------------------------

    // Reads from a temporary copy of the vault, opened read-only and deleted afterwards.
    private static T WithCopy<T>(string vaultPath, Func<SqliteConnection, T> body)
    {
        // A fresh Guid name lets CreateNew below succeed and keeps concurrent imports apart.
        var tempDb = Path.Combine(Path.GetTempPath(), "AlbeNorImport-" + Guid.NewGuid().ToString("N") + ".db");
        try
        {
            // Sharing ReadWrite and Delete lets the copy proceed while another process holds the
            // vault open for writing.
            using (var src = new FileStream(vaultPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (var dst = new FileStream(tempDb, FileMode.CreateNew, FileAccess.Write))
                src.CopyTo(dst);
            // Pooling is off so that disposing the connection closes the file and the copy can be
            // deleted.
            using var c = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = tempDb, Mode = SqliteOpenMode.ReadOnly, Pooling = false }.ToString());
            c.Open();
            return body(c);
        }
        finally
        {
            // Clearing the pools releases any lingering handle before the delete. An IOException
            // on delete is swallowed, so cleanup does not replace the result or the original
            // exception.
            SqliteConnection.ClearAllPools();
            try { File.Delete(tempDb); } catch (IOException) { }
        }
    }

    private static HashSet<string> Columns(SqliteConnection c, string table)
    {
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        using var cmd = c.CreateCommand();
        // The table name is concatenated into the SQL, and the only callers pass fixed names.
        // Column name is field 1 of table_info, and a missing table yields an empty set, so every
        // optional column falls back.
        cmd.CommandText = "PRAGMA table_info(" + table + ")";
        using var r = cmd.ExecuteReader();
        while (r.Read()) set.Add(r.GetString(1));          // SQLite names are case-insensitive
        return set;
    }

    private static long Scalar(SqliteConnection c, string sql)
    {
        using var cmd = c.CreateCommand();
        cmd.CommandText = sql;
        // A query that returns no row gives null, which becomes 0.
        return Convert.ToInt64(cmd.ExecuteScalar() ?? 0L);
    }

    private static List<object?[]> Rows(SqliteConnection c, string sql)
    {
        var rows = new List<object?[]>();
        using var cmd = c.CreateCommand();
        cmd.CommandText = sql;
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            var row = new object?[r.FieldCount];
            // DBNull is turned into null so that casts such as (string?)key[1] work directly.
            for (var i = 0; i < row.Length; i++) row[i] = r.IsDBNull(i) ? null : r.GetValue(i);
            rows.Add(row);
        }
        return rows;
    }

    /// <summary>
    /// NearestColor reads this table, and on ties the entry order decides the winner.
    /// </summary>
    internal static readonly (string Token, int R, int G, int B)[] Palette =
    {
        ("slate", 0x6F, 0x85, 0x97), ("terracotta", 0xD9, 0x8A, 0x6A), ("mustard", 0xC9, 0xA4, 0x55),
        ("green", 0x7F, 0xA1, 0x84), ("purple", 0x8B, 0x7A, 0x94), ("charcoal", 0x5B, 0x64, 0x70),
        ("rose", 0xC7, 0x7D, 0x8A), ("teal", 0x5F, 0xA3, 0xA3), ("sky", 0x6F, 0xA0, 0xD0), ("sand", 0xB9, 0xAD, 0x9A),
    };

    // A RenreVex Note whose type contains one of these words is marked as code.
    private static readonly string[] CodeWords = { "sql", "python", "dax", "code", "powershell", "json",
        "xml", "javascript", "css", "html", "bash" };
}
