/*
 * Helpers for tests: a hand-set clock, a temp folder removed on dispose, a migrated store built on
 * a database file in that folder, a builder for file identity snapshots, and a loopback HTTP
 * receiver. The store helper needs the temp folder for its paths. The receiver serves requests on
 * a background loop until it is disposed.
 */
using AlbeNor.Core.Identity;

namespace AlbeNor.Tests;

/// <summary>A clock the test moves by hand.</summary>
public sealed class ManualTime(DateTimeOffset start) : TimeProvider
{
    public DateTimeOffset Now { get; set; } = start;
    /// <summary>
    /// Setting Now between calls moves time for anything holding this provider.
    /// </summary>
    public override DateTimeOffset GetUtcNow() => Now;
}

/// <summary>A temp folder removed at the end of the test.</summary>
public sealed class TempDir : IDisposable
{
    public string Path { get; } = Directory.CreateTempSubdirectory("albenor-test-").FullName;
    public string File(string name) => System.IO.Path.Combine(Path, name);
    public void Dispose()
    {
        // Pooled SQLite connections can keep the database file open, so the pools are cleared
        // before the recursive delete; an IOException is ignored so teardown does not fail the
        // test.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        try { Directory.Delete(Path, true); } catch (IOException) { }
    }
}

public static class Db
{
    /// <summary>A migrated store on a database file in the temp folder.</summary>
    public static AlbeNor.Data.AlbeNorStore Store(TempDir dir, TimeProvider? time = null)
    {
        // Migration runs on the same file before the store opens it; a null time is passed on to
        // the store as is.
        AlbeNor.Data.Migrations.MigrationRunner.Migrate(dir.File("albenor.db"), dir.File("safety"));
        return new AlbeNor.Data.AlbeNorStore(dir.File("albenor.db"), time);
    }
}

/// <summary>
/// A null path gives Unavailable and a null volume or file id gives Unsupported, with the matching
/// capability flags also Unsupported; for example Of(null, null, null) leaves the acquisition path
/// as "x".
/// </summary>
public static class Snap
{
    /// <summary>A snapshot of an existing, reachable file with the given locator facts.</summary>
    public static FileIdentitySnapshot Of(string? path, string? volume, string? fileIdHex, bool exists = true,
        FileCapabilityState reach = FileCapabilityState.Available) => new(
        new FileLocatorEvidence(
            path is null ? FileEvidence<string>.Unavailable() : FileEvidence<string>.Present(path),
            volume is null ? FileEvidence<string>.Unsupported() : FileEvidence<string>.Present(volume),
            FileEvidence<ulong>.Unsupported(),
            fileIdHex is null ? FileEvidence<NativeFileId>.Unsupported() : FileEvidence<NativeFileId>.Present(new NativeFileId(fileIdHex))),
        new FileRecognitionMetadata(FileEvidence<string>.Unavailable(), FileEvidence<long>.Unavailable(), FileEvidence<DateTimeOffset>.Unavailable()),
        new FileAcquisitionMetadata(
            FileEvidence<string>.Present(path ?? "x"),
            FileEvidence<FileExistenceState>.Present(exists ? FileExistenceState.Exists : FileExistenceState.Missing),
            FileEvidence<string>.Unavailable(),
            FileEvidence<FileLocationKind>.Present(FileLocationKind.Fixed),
            new FileSystemCapabilities(FileCapabilityState.Available,
                fileIdHex is null ? FileCapabilityState.Unsupported : FileCapabilityState.Available,
                volume is null ? FileCapabilityState.Unsupported : FileCapabilityState.Available,
                FileCapabilityState.Available, reach),
            DateTimeOffset.UnixEpoch));
}

/// <summary>An HTTP endpoint on 127.0.0.1 that records each request body and answers with a set status and body.</summary>
public sealed class LocalReceiver : IDisposable
{
    private readonly System.Net.HttpListener _listener = new();

    public LocalReceiver()
    {
        // Binding port 0 lets the OS choose a free port, which is read and then released so
        // HttpListener can take it.
        var probe = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        probe.Start();
        var port = ((System.Net.IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Url = $"http://127.0.0.1:{port}/";
        _listener.Prefixes.Add(Url);
        _listener.Start();
        // The loop ends when Close makes GetContextAsync throw one of the caught exceptions.
        _ = Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                System.Net.HttpListenerContext context;
                try { context = await _listener.GetContextAsync(); }
                catch (Exception ex) when (ex is System.Net.HttpListenerException or ObjectDisposedException) { return; }
                // The body is queued before the reply is sent, so it is already in Bodies when the
                // client sees the response.
                using (var reader = new StreamReader(context.Request.InputStream)) Bodies.Enqueue(await reader.ReadToEndAsync());
                // Status and Answer are read per request, so a test may change them between calls.
                context.Response.StatusCode = Status;
                var body = System.Text.Encoding.UTF8.GetBytes(Answer);
                await context.Response.OutputStream.WriteAsync(body);
                context.Response.Close();
            }
        });
    }

    public string Url { get; }
    public int Status { get; set; } = 200;
    public string Answer { get; set; } = "{}";
    public System.Collections.Concurrent.ConcurrentQueue<string> Bodies { get; } = new();

    public void Dispose() => _listener.Close();
}
