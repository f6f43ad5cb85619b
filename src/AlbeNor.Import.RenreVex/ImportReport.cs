using System.Text;
using AlbeNor.Core.Abstractions;

namespace AlbeNor.Import.RenreVex;

/// <summary>What an import would bring, in the order Preview counts it.</summary>
public sealed record ImportPreview(int Keys, int Files, int Links, int Notes, int Snippets, int Tags, int OrphanFiles, int OrphanTexts);

/// <summary>What an import did: the counters the importer fills, the unavailable files and the orphan texts.</summary>
public sealed class ImportReport
{
    /// <summary>
    /// These counters are set by the importer; RenderCounts prints only the ones that are not zero.
    /// </summary>
    public int SpacesCreated { get; set; }
    public int SpacesRenamedForClash { get; set; }
    public int FilesImported { get; set; }
    public int FilesMergedDuplicates { get; set; }
    public int FilesUnavailable { get; set; }
    public int FilesOffline { get; set; }
    public int FilesNotRecognised { get; set; }
    public int LinksImported { get; set; }
    public int LinksSkipped { get; set; }
    public int SnippetsImported { get; set; }
    public int ContextsImported { get; set; }
    public int TagsDropped { get; set; }
    public int OrphanFilesSkipped { get; set; }
    /// <summary>
    /// Get-only, so the importer adds to these lists and never swaps them for new ones.
    /// </summary>
    public List<string> Unavailable { get; } = [];
    public List<string> OrphanTexts { get; } = [];

    /// <summary>One line for each count that is not zero.</summary>
    public string RenderCounts()
    {
        var text = new StringBuilder();
        // A zero count writes no line, so an import that changed nothing renders as an empty
        // string.
        void Line(int count, string words)
        {
            if (count != 0) text.AppendLine($"{count} {words}");
        }

        Line(SpacesCreated, "Spaces created");
        Line(SpacesRenamedForClash, "Spaces renamed because the name was taken");
        Line(FilesImported, "files imported");
        Line(FilesMergedDuplicates, "files already imported from another Key");
        Line(FilesUnavailable, "files could not be found and are shown as File unavailable");
        Line(FilesOffline, "files are on a drive that is not connected");
        Line(FilesNotRecognised, "file entries had no usable path and were skipped");
        Line(LinksImported, "links imported");
        Line(LinksSkipped, "links skipped because they are not web addresses");
        Line(SnippetsImported, "notes and snippets imported");
        Line(ContextsImported, "file aliases kept as context");
        Line(TagsDropped, "tags not imported");
        Line(OrphanFilesSkipped, "files in no Key skipped");
        // This count comes from the list itself, so it always matches the entries written to the
        // full report.
        Line(OrphanTexts.Count, "notes, snippets and links in no Key listed in the full report");
        return text.ToString();
    }
}

/// <summary>Finds, previews and imports a RenreVex vault, and writes the full report under the data folder.</summary>
public sealed class RenreVexImportManager(RenreVexImporter importer, IAppPaths paths, TimeProvider time)
{
    /// <summary>
    /// May be null; the caller decides what to do when no vault is found by default.
    /// </summary>
    public string? FindVault() => RenreVexImporter.DefaultVaultPath();

    public ImportPreview Preview(string vaultPath) => importer.Preview(vaultPath);

    public (ImportReport Report, string ReportPath) Import(string vaultPath)
    {
        // The import runs before the report is written, so if writing the report throws, the data
        // has already been imported.
        var report = importer.Import(vaultPath);
        var text = new StringBuilder()
            .AppendLine($"RenreVex import, {time.GetLocalNow():yyyy-MM-dd HH:mm}")
            .AppendLine($"Vault: {vaultPath}")
            .AppendLine()
            .Append(report.RenderCounts());
        if (report.Unavailable.Count > 0)
        {
            text.AppendLine().AppendLine("Files that could not be found:");
            report.Unavailable.ForEach(line => text.AppendLine("  " + line));
        }
        if (report.OrphanTexts.Count > 0)
        {
            text.AppendLine().AppendLine("Notes, snippets and links that were in no Key (not imported):");
            // Orphan texts can span several lines, so a blank line after each one keeps them
            // apart.
            report.OrphanTexts.ForEach(orphan => text.AppendLine(orphan).AppendLine());
        }

        // The clock is read again here, so the name can be a moment later than the header. Seconds
        // keep two imports in one minute apart, and HHmmss avoids colons, which Windows file names
        // cannot hold.
        var reportPath = Path.Combine(paths.DataRoot, "Imports", $"RenreVex import {time.GetLocalNow():yyyy-MM-dd HHmmss}.txt");
        AlbeNor.Core.Services.AppDataWriter.AtomicWriteAllText(reportPath, text.ToString());
        return (report, reportPath);
    }
}
