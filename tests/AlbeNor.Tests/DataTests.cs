using AlbeNor.Core.Domain;
using AlbeNor.Core.Identity;
using AlbeNor.Data;
using AlbeNor.Data.IdentityJson;
using AlbeNor.Data.Migrations;
using Microsoft.Data.Sqlite;
using Xunit;

namespace AlbeNor.Tests;

public class DataTests
{
    /// <summary>
    /// The item title is the file name.
    /// </summary>
    private static NewResource FileRow(string path) => new(ResourceKind.File, Path.GetFileName(path), path);

    [Fact]
    public void Spaces_create_rename_order_delete_restore_and_purge()
    {
        using var dir = new TempDir();
        var time = new ManualTime(DateTimeOffset.UtcNow);
        var store = Db.Store(dir, time);

        var work = store.CreateSpace("Work");
        // Names are trimmed, and uniqueness ignores case for both create and rename.
        var home = store.CreateSpace(" Home ");
        Assert.Equal("Home", home.Name);
        Assert.Throws<DuplicateSpaceNameException>(() => store.CreateSpace("work"));
        Assert.Throws<DuplicateSpaceNameException>(() => store.RenameSpace(home.Id, "WORK"));

        store.RenameSpace(home.Id, "House");
        store.SetSpaceMarker(home.Id, "teal", "star");
        store.SetSpaceOrder([home.Id, work.Id]);
        Assert.Equal(["House", "Work"], store.ListActiveSpaces().Select(s => s.Space.Name));
        Assert.Equal(("teal", "star"), (store.GetSpace(home.Id)!.Color, store.GetSpace(home.Id)!.Icon));

        store.SoftDeleteSpace(work.Id);
        Assert.Single(store.ListDeletedSpaces());
        // A new space has taken the deleted one's name, so the restored space gets " (restored)".
        var again = store.CreateSpace("Work");
        Assert.Equal("Work (restored)", store.RestoreSpace(work.Id));
        store.SoftDeleteSpace(again.Id);
        store.PurgeSpace(again.Id);
        Assert.Null(store.GetSpace(again.Id));

        store.SoftDeleteSpace(home.Id);
        // Only spaces deleted before the cutoff are purged: the 31-day-old deletion is, while
        // "again" was already purged by hand.
        time.Now += TimeSpan.FromDays(31);
        Assert.Equal(1, store.PurgeExpiredSpaces(time.Now - TimeSpan.FromDays(30)));
        Assert.Equal(["Work (restored)"], store.ListActiveSpaces().Select(s => s.Space.Name));
    }

    [Fact]
    public void Items_add_dedupe_remove_undo_and_share_between_spaces()
    {
        using var dir = new TempDir();
        var store = Db.Store(dir);
        var a = store.CreateSpace("A");
        var b = store.CreateSpace("B");

        var file = store.AddIdentityResource(a.Id, FileRow(dir.File("report.txt")));
        Assert.True(file.Created);
        Assert.False(file.AlreadyInSpace);
        // Within one space, file paths that differ only in case count as the same file.
        Assert.True(store.AddIdentityResource(a.Id, FileRow(dir.File("REPORT.txt"))).AlreadyInSpace);
        var link = store.AddUrl(a.Id, "https://example.com/x", "https://example.com/x", "Example");
        Assert.True(store.AddUrl(a.Id, "https://example.com/x", "https://example.com/x", "Again").AlreadyInSpace);
        Assert.Equal(2, store.ListItems(a.Id).Count);

        // Removing a resource from its only space deletes the resource. Undo brings it back in its
        // old position, first.
        var snapshot = store.RemoveFromSpace(a.Id, file.Resource.Id)!;
        Assert.True(snapshot.ResourceWasDeleted);
        Assert.Null(store.GetResource(file.Resource.Id));
        store.UndoRemove(snapshot);
        Assert.Equal([file.Resource.Id, link.Resource.Id], store.ListItems(a.Id).Select(i => i.Resource.Id));

        store.AddExistingToSpace(b.Id, file.Resource.Id);
        // A shared resource counts both spaces, and removing it from one keeps the resource.
        Assert.Equal(2, store.ListItems(a.Id).Single(i => i.Resource.Id == file.Resource.Id).SpaceCount);
        Assert.False(store.RemoveFromSpace(b.Id, file.Resource.Id)!.ResourceWasDeleted);

        // A partial order list still moves the listed item to the front.
        store.SetItemOrder(a.Id, [link.Resource.Id]);
        Assert.Equal(link.Resource.Id, store.ListItems(a.Id)[0].Resource.Id);
        // NeedsFind counts as needing attention, and the change is kept as a State history entry.
        store.ApplyResolution(file.Resource.Id, new ResolutionApplication(ResourceState.NeedsFind, StateReasons.NotFound));
        Assert.Equal(1, store.CountNeedingAttentionBySpace()[a.Id]);
        Assert.Equal(ResourceHistoryKind.State, store.GetHistory(file.Resource.Id).Single().Kind);
    }

    [Fact]
    public void Snippets_add_edit_remove_restore_and_reorder()
    {
        using var dir = new TempDir();
        var store = Db.Store(dir);
        var space = store.CreateSpace("S");
        // The title is trimmed and an empty label becomes null.
        var first = store.AddSnippet(space.Id, " Title ", "", "body one");
        var second = store.AddSnippet(space.Id, null, "sql", "select 1", isCode: true);
        Assert.Equal(("Title", null), (first.Title, first.Label));

        Assert.True(store.UpdateSnippet(first.Id, "New", null, "body two"));
        var removed = store.RemoveSnippet(first.Id)!;
        Assert.Single(store.ListSnippets(space.Id));
        // Restoring a removed snippet keeps the body as it was last edited.
        store.RestoreSnippet(removed);
        Assert.Equal("body two", store.ListSnippets(space.Id)[0].Body);

        store.SetSnippetOrder(space.Id, [second.Id, first.Id]);
        Assert.Equal([second.Id, first.Id], store.ListSnippets(space.Id).Select(s => s.Id));
        Assert.True(store.ListSnippets(space.Id)[0].IsCode);
    }

    [Fact]
    public void Search_finds_spaces_items_and_snippets_in_scope_and_skips_deleted()
    {
        using var dir = new TempDir();
        var store = Db.Store(dir);
        var alpha = store.CreateSpace("Quarterly planning");
        var beta = store.CreateSpace("Beta");
        var file = store.AddIdentityResource(alpha.Id, FileRow(dir.File("budget.xlsx"))).Resource;
        store.SetContext(file.Id, "numbers for finance");
        store.AddSnippet(beta.Id, "Note", null, "the finance meeting is monday");

        // Search matches word prefixes.
        Assert.Equal(SearchEntityKind.Space, store.Search("quart").Single().Kind);
        // The file's context and the snippet body both match. The resource comes first, and the
        // match is shown in brackets.
        var hits = store.Search("financ");
        Assert.Equal([SearchEntityKind.Resource, SearchEntityKind.Snippet], hits.Select(h => h.Kind));
        Assert.Contains("[finance]", hits[1].Snippet);
        Assert.Equal(file.Id, store.Search("budget").Single().ResourceId);
        // Passing a space id limits the search to that space.
        Assert.Single(store.Search("finance", beta.Id));

        store.SoftDeleteSpace(beta.Id);
        // Snippets in a deleted space drop out of search.
        Assert.Single(store.Search("finance"));
        // Full-text syntax typed by the user must not throw.
        foreach (var text in new[] { "\"", "a*", "-x", "AND", "NEAR(", "(a OR", "\"unbalanced" })
            store.Search(text);
        // Input with only operators builds no query, and blank input finds nothing.
        Assert.Null(FtsQuery.Build("  \" * - ( "));
        Assert.Empty(store.Search("   "));
    }

    [Fact]
    public void Diagnostics_count_spaces_resources_states_and_schema()
    {
        using var dir = new TempDir();
        var store = Db.Store(dir);
        var space = store.CreateSpace("A");
        store.SoftDeleteSpace(store.CreateSpace("B").Id);
        store.AddUrl(space.Id, "https://a.example", "https://a.example", "a");
        // The fields are positional: the deleted space is counted apart from the active one, and
        // the last field follows the schema version.
        Assert.Equal(new StoreDiagnostics(1, 1, 1, 1, 0, 0, 0, 2), store.GetDiagnostics());
    }

    [Fact]
    public void Migration_moves_v1_notes_into_snippets_after_a_safety_copy_and_refuses_a_newer_file()
    {
        using var dir = new TempDir();
        var db = dir.File("albenor.db");
        var spaceId = Guid.NewGuid().ToString();
        using (var c = AlbeNorDatabase.Open(db))
        {
            using var cmd = c.CreateCommand();
            // The version 1 database is built by hand, with one note in the old SpaceNotes table.
            cmd.CommandText = Schema.V1 + "CREATE TABLE SchemaMigrations(Version INTEGER PRIMARY KEY, AppliedUtc TEXT NOT NULL);" +
                "INSERT INTO SchemaMigrations VALUES (1, 'x');" +
                "INSERT INTO Spaces(Id, Name, CreatedUtc, UpdatedUtc) VALUES ($s, 'Old', '2020-01-01', '2020-01-01');" +
                "INSERT INTO SpaceNotes(SpaceId, Body, UpdatedUtc) VALUES ($s, 'remember the milk', '2020-01-01');";
            cmd.Parameters.AddWithValue("$s", spaceId);
            cmd.ExecuteNonQuery();
        }

        // Migrate returns the version it reached and leaves one safety copy first.
        Assert.Equal(2, MigrationRunner.Migrate(db, dir.File("safety")));
        Assert.Single(Directory.GetFiles(dir.File("safety")));
        var store = new AlbeNorStore(db);
        var note = store.ListSnippets(Guid.Parse(spaceId)).Single();
        // An old note becomes a snippet titled "Notes" and is searchable.
        Assert.Equal(("Notes", "remember the milk"), (note.Title, note.Body));
        Assert.Equal(SearchEntityKind.Snippet, store.Search("milk").Single().Kind);

        using (var c = AlbeNorDatabase.Open(db))
        {
            using var cmd = c.CreateCommand();
            // A recorded version above the app's makes Migrate throw without changing a byte of
            // the file.
            cmd.CommandText = "INSERT INTO SchemaMigrations VALUES (3, 'x');";
            cmd.ExecuteNonQuery();
        }
        var before = File.ReadAllBytes(db);
        Assert.Throws<DatabaseTooNewException>(() => MigrationRunner.Migrate(db, dir.File("safety")));
        Assert.Equal(before, File.ReadAllBytes(db));
    }

    [Fact]
    public void Identity_codec_round_trips_its_own_version_only()
    {
        var codec = new IdentityCodec();
        // Snap.Of gives no volume serial number, so the serial number decodes as Unsupported.
        var snapshot = Snap.Of(@"C:\a.txt", "VOL", "0102030405060708090A0B0C0D0E0F10");
        var json = codec.Encode(snapshot);

        Assert.True(codec.TryDecode(codec.CurrentVersion, json, out var back));
        Assert.Equal("0102030405060708090A0B0C0D0E0F10", back!.Identity.NativeFileId.RequireValue().HexValue);
        Assert.Equal(@"C:\a.txt", back.Identity.NormalizedPath.RequireValue());
        Assert.Equal(FileEvidenceState.Unsupported, back.Identity.NativeVolumeSerialNumber.State);
        Assert.Equal(FileExistenceState.Exists, back.Acquisition.Existence.RequireValue());

        // A missing or different stored version, a mismatched Version inside the JSON, and broken
        // JSON all give false rather than an exception.
        Assert.False(codec.TryDecode(null, json, out _));
        Assert.False(codec.TryDecode(2, json, out _));
        Assert.False(codec.TryDecode(1, json.Replace("\"Version\":1", "\"Version\":2"), out _));
        Assert.False(codec.TryDecode(1, "{not json", out _));
    }
}
