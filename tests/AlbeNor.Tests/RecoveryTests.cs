using AlbeNor.Core.Abstractions;
using AlbeNor.Core.Domain;
using AlbeNor.Core.Identity;
using AlbeNor.Core.Recovery;
using AlbeNor.Core.Services;
using AlbeNor.Data;
using AlbeNor.Data.IdentityJson;
using AlbeNor.Windows.Identity;
using AlbeNor.Windows.Shell;
using AlbeNor.Windows.Volumes;
using Xunit;

namespace AlbeNor.Tests;

/// <summary>The saved-places jobs, joined as App.OnStartup joins them.</summary>
public sealed class RecoveryTests : IDisposable
{
    private readonly TempDir _dir = new();
    private readonly AlbeNorStore _store;
    private readonly ResourceService _resources;
    private readonly RecoveryCoordinator _coordinator;
    private readonly Guid _space;

    public RecoveryTests()
    {
        _store = Db.Store(_dir);
        var codec = new IdentityCodec();
        var acquisition = new WindowsFileIdentityAcquisitionService();
        var probe = new WindowsPathKindProbe();
        var resolver = new ResourceResolver(acquisition, new WindowsFileContinuityRecovery(), new WindowsVolumeCatalog(), probe);
        _coordinator = new RecoveryCoordinator(_store, resolver, codec, log: _ => { });
        _resources = new ResourceService(_store, acquisition, probe, codec);
        _space = _store.CreateSpace("S").Id;
    }

    public void Dispose()
    {
        _coordinator.Dispose();
        _dir.Dispose();
    }

    private string NewFile(string name)
    {
        var path = _dir.File(name);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, name);
        return path;
    }

    [Fact]
    public void Adding_files_folders_missing_paths_and_links_reports_each_outcome()
    {
        var file = NewFile("a.txt");
        var results = _resources.AddPaths(_space, [file, _dir.Path, _dir.File("gone.txt"), $"\"{file}\""]);
        Assert.Equal(ResourceKind.File, results[0].Outcome!.Resource.Kind);
        Assert.Equal(ResourceKind.Folder, results[1].Outcome!.Resource.Kind);
        Assert.Equal(AddPathError.NotFound, results[2].Error);
        Assert.True(results[3].Outcome!.AlreadyInSpace);
        Assert.NotNull(results[0].Outcome!.Resource.IdentityJson);

        var link = _resources.AddUrl(_space, " example.com/page ");
        Assert.Equal(("https://example.com/page", "https://example.com/page"), (link.Outcome!.Resource.Url, link.Outcome.Resource.Name));
        Assert.True(_resources.AddUrl(_space, "https://EXAMPLE.com/page/").Outcome!.AlreadyInSpace);
        Assert.True(_resources.AddUrl(_space, "not a web address").Invalid);
        Assert.Equal(3, _store.ListItems(_space).Count);
    }

    [Fact]
    public async Task Validation_marks_missing_and_kind_changed_and_reports_only_visible_changes()
    {
        var path = NewFile("doc.txt");
        var id = _resources.AddPath(_space, path).Outcome!.Resource.Id;
        var updates = new List<Resource>();
        _coordinator.ResourceUpdated += updates.Add;

        Assert.Equal(ResourceState.Available, (await _coordinator.ResolveNowAsync(id))!.State);
        Assert.Empty(updates);

        File.Delete(path);
        var missing = await _coordinator.ResolveNowAsync(id);
        Assert.Equal((ResourceState.NeedsFind, StateReasons.NotFound), (missing!.State, missing.StateReason));
        Assert.Single(updates);

        Directory.CreateDirectory(path);
        var changed = await _coordinator.ResolveNowAsync(id);
        Assert.Equal((ResourceState.NeedsFind, StateReasons.KindChanged), (changed!.State, changed.StateReason));
        Assert.Equal(2, updates.Count);
    }

    [Fact]
    public void Find_file_relinks_refuses_the_wrong_kind_and_merges_into_a_saved_pick()
    {
        var lost = _resources.AddPath(_space, NewFile("old/report.txt")).Outcome!.Resource;
        File.Delete(lost.Path!);
        var moved = NewFile("new/report.txt");

        Assert.Equal(FindFileStatus.KindMismatch, _resources.FindFile(_space, lost.Id, _dir.File("new")).Status);
        var found = _resources.FindFile(_space, lost.Id, moved);
        Assert.Equal(FindFileStatus.Success, found.Status);
        Assert.Equal((moved, "report.txt", ResourceState.Available), (found.Resource!.Path, found.Resource.Name, found.Resource.State));
        Assert.Equal(ResourceHistoryKind.FoundByUser, _store.GetHistory(lost.Id)[0].Kind);

        var other = _resources.AddPath(_space, NewFile("other.txt")).Outcome!.Resource;
        var merged = _resources.FindFile(_space, lost.Id, other.Path!);
        Assert.Equal((FindFileStatus.MergedIntoExisting, other.Id), (merged.Status, merged.Resource!.Id));
        Assert.Equal([other.Id], _store.ListItems(_space).Select(i => i.Resource.Id));
    }

    [Fact]
    public void Use_this_file_confirms_the_place_and_always_trusts_it()
    {
        var resource = _resources.AddPath(_space, NewFile("a.txt")).Outcome!.Resource;
        _store.ApplyResolution(resource.Id, new ResolutionApplication(ResourceState.Changed, StateReasons.IdChanged));

        Assert.True(_resources.UseThisFile(resource.Id));
        Assert.Equal((ResourceState.Available, false), (_store.GetResource(resource.Id)!.State, _store.GetResource(resource.Id)!.TrustPath));
        Assert.True(_resources.UseThisFile(resource.Id, alwaysUseFileAtThisLocation: true));
        Assert.True(_store.GetResource(resource.Id)!.TrustPath);

        File.Delete(resource.Path!);
        Directory.CreateDirectory(resource.Path!);
        Assert.False(_resources.UseThisFile(resource.Id));
    }

    [Fact]
    public void Candidate_finder_suggests_a_same_named_file_in_a_nearby_folder()
    {
        var moved = NewFile("projects/b/plan.txt");
        NewFile("projects/c/other.txt");
        Directory.CreateDirectory(_dir.File("projects/c/plan.txt.d"));
        var found = new CandidateFinder().Find(_dir.File("projects/a/plan.txt"), folder: false, CancellationToken.None);
        Assert.Equal([moved], found);
    }

    [Fact]
    public void Incoming_text_splits_existing_paths_from_web_addresses()
    {
        var (paths, urls) = IncomingParser.ClassifyText("\"C:\\Docs\\a.txt\"\r\nC:\\Missing.txt\nexample.com/x\nplain words\n", p => p == @"C:\Docs\a.txt");
        Assert.Equal([@"C:\Docs\a.txt"], paths);
        Assert.Equal(["example.com/x"], urls);
    }

    [Fact]
    public void Continuity_recovery_follows_the_same_id_on_the_same_volume_only()
    {
        const string id = "0102030405060708090A0B0C0D0E0F10";
        var stored = Snap.Of(@"C:\Docs\a.txt", "VOL", id);
        FileIdentitySnapshot Recover(FileIdentitySnapshot current) =>
            new WindowsFileContinuityRecovery(new FixedResolver(@"C:\Moved\a.txt"), new FixedAcquisition(current)).TryRecover(stored)!;

        Assert.NotNull(Recover(Snap.Of(@"C:\Moved\a.txt", "VOL", id)));
        Assert.Null(Recover(Snap.Of(@"C:\Moved\a.txt", "VOL", "0102030405060708090A0B0C0D0E0FFF")));
        Assert.Null(Recover(Snap.Of(@"C:\Moved\a.txt", null, id)));
    }

    private sealed class FixedResolver(string path) : IFileIdentityPathResolver
    {
        public string? ResolveCurrentPath(FileIdentitySnapshot storedIdentity) => path;
    }

    private sealed class FixedAcquisition(FileIdentitySnapshot snapshot) : IFileIdentityAcquisitionService
    {
        public FileIdentitySnapshot Acquire(string path) => snapshot;
    }
}
