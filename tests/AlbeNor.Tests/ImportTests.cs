using AlbeNor.Core.Domain;
using AlbeNor.Core.Services;
using AlbeNor.Data.IdentityJson;
using AlbeNor.Import.RenreVex;
using AlbeNor.Windows.Identity;
using AlbeNor.Windows.Paths;
using AlbeNor.Windows.Shell;
using AlbeNor.Windows.Volumes;
using Microsoft.Data.Sqlite;
using Xunit;

namespace AlbeNor.Tests;

public class ImportTests
{
    private static void WriteVault(string path, string presentFile, string missingFile)
    {
        using var c = new SqliteConnection($"Data Source={path};Pooling=False");
        c.Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = """
            CREATE TABLE Keys(id INTEGER PRIMARY KEY, name TEXT, notes TEXT, color TEXT, sort_order INTEGER);
            CREATE TABLE Attachments(id INTEGER PRIMARY KEY, full_path TEXT, alias TEXT);
            CREATE TABLE KeyAttachments(key_id INTEGER, attachment_id INTEGER, sort_order INTEGER, attached_utc TEXT);
            CREATE TABLE Links(id INTEGER PRIMARY KEY, url TEXT, title TEXT);
            CREATE TABLE KeyLinks(key_id INTEGER, link_id INTEGER, sort_order INTEGER);
            CREATE TABLE Notes(id INTEGER PRIMARY KEY, title TEXT, content_type TEXT, body TEXT);
            CREATE TABLE KeyNotes(key_id INTEGER, note_id INTEGER, sort_order INTEGER);
            CREATE TABLE Snippets(id INTEGER PRIMARY KEY, title TEXT, language TEXT, body TEXT);
            CREATE TABLE KeySnippets(key_id INTEGER, snippet_id INTEGER, sort_order INTEGER);
            CREATE TABLE Tags(id INTEGER PRIMARY KEY, name TEXT);
            INSERT INTO Keys VALUES (1, 'Work', 'key notes', '#6FA0D1', 2), (2, 'Home', NULL, NULL, 1), (3, 'work', NULL, NULL, 3);
            INSERT INTO Attachments VALUES (1, $present, 'Budget sheet'), (2, $missing, NULL), (3, '/orphan.txt', NULL);
            INSERT INTO KeyAttachments VALUES (2, 1, 0, '2020'), (1, 1, 0, '2020'), (1, 2, 1, '2020');
            INSERT INTO Links VALUES (1, 'https://example.com/a', 'Example'), (2, 'not a link', NULL), (3, 'https://orphan.example', 'Lost');
            INSERT INTO KeyLinks VALUES (1, 1, 0), (2, 2, 0);
            INSERT INTO Notes VALUES (1, 'Recipe', 'plain', 'eggs'), (2, NULL, 'Python 3', 'print(1)'), (3, NULL, NULL, 'lost note');
            INSERT INTO KeyNotes VALUES (2, 1, 0), (1, 2, 0);
            INSERT INTO Snippets VALUES (1, 'Query', 'sql', 'select 1'), (2, 'Text', NULL, 'some text'), (3, 'Orphan', NULL, 'lost snippet');
            INSERT INTO KeySnippets VALUES (1, 1, 0), (2, 2, 0);
            INSERT INTO Tags VALUES (1, 'a'), (2, 'b');
            """;
        cmd.Parameters.AddWithValue("$present", presentFile);
        cmd.Parameters.AddWithValue("$missing", missingFile);
        cmd.ExecuteNonQuery();
    }

    [Fact]
    public void A_vault_is_previewed_and_imported_into_new_spaces_with_a_report()
    {
        using var dir = new TempDir();
        var store = Db.Store(dir);
        store.CreateSpace("Home");
        var present = dir.File("budget.xlsx");
        File.WriteAllText(present, "x");
        var vault = dir.File("savr.vault");
        WriteVault(vault, present, dir.File("gone.docx"));
        var before = File.ReadAllBytes(vault);

        var acquisition = new WindowsFileIdentityAcquisitionService();
        var resources = new ResourceService(store, acquisition, new WindowsPathKindProbe(), new IdentityCodec());
        var manager = new RenreVexImportManager(new RenreVexImporter(store, resources, new WindowsVolumeCatalog()),
            new AppPaths(dir.File("data")), new ManualTime(new DateTimeOffset(2026, 5, 4, 3, 2, 1, TimeSpan.Zero)));

        Assert.Equal(new ImportPreview(3, 2, 2, 2, 2, 2, 1, 3), manager.Preview(vault));
        var (report, reportPath) = manager.Import(vault);

        Assert.Equal(["Home", "Home (from RenreVex)", "Work", "work (from RenreVex)"], store.ListActiveSpaces().Select(s => s.Space.Name));
        Assert.Equal((3, 2, 2, 1, 1), (report.SpacesCreated, report.SpacesRenamedForClash, report.FilesImported, report.FilesMergedDuplicates, report.FilesUnavailable));
        Assert.Equal((1, 1, 5, 1, 2, 1), (report.LinksImported, report.LinksSkipped, report.SnippetsImported, report.ContextsImported, report.TagsDropped, report.OrphanFilesSkipped));

        var work = store.ListActiveSpaces().Single(s => s.Space.Name == "Work").Space;
        Assert.Equal("sky", work.Color);
        var items = store.ListItems(work.Id);
        Assert.Equal(["budget.xlsx", "gone.docx", "Example"], items.Select(i => i.Resource.Name));
        Assert.Equal(ResourceState.NeedsFind, items[1].Resource.State);
        Assert.Equal("Budget sheet", items[0].Resource.Context);
        var snippets = store.ListSnippets(work.Id);
        Assert.Equal([("Notes", false), (null, true), ("Query", true)], snippets.Select(s => (s.Title, s.IsCode)));

        var text = File.ReadAllText(reportPath);
        Assert.StartsWith(dir.File("data"), reportPath);
        Assert.Contains("lost snippet", text);
        Assert.Contains("gone.docx", text);
        Assert.Contains("2 tags not imported", report.RenderCounts());
        Assert.DoesNotContain("0 ", report.RenderCounts());
        Assert.Equal(before, File.ReadAllBytes(vault));

        var notVault = dir.File("notes.txt");
        File.WriteAllText(notVault, "hello");
        Assert.Throws<SqliteException>(() => manager.Preview(notVault));
    }
}
