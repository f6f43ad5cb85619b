using System.Collections.Concurrent;
using AlbeNor.Core.Abstractions;
using AlbeNor.Core.Domain;
using AlbeNor.Core.Identity;
using AlbeNor.Core.Services;

namespace AlbeNor.Core.Recovery;

/// <summary>
/// Runs resolution off the UI path: every filesystem call is bounded in time, slow volumes and
/// offline network paths cool down instead of stacking, and concurrent verifications of the same
/// file collapse into one. Anything uncertain is Changed or Unavailable, never Missing.
/// </summary>
public sealed class RecoveryCoordinator : IDisposable
{
    private readonly ISpaceStore _store;
    private readonly IResourceResolver _resolver;
    private readonly IIdentityCodec _codec;
    private readonly TimeProvider _time;
    private readonly RecoveryOptions _options;
    private readonly Action<string>? _log;
    private readonly CircuitBreaker _breaker;
    private readonly ConcurrentDictionary<string, byte> _inFlightRoots =
        new(StringComparer.OrdinalIgnoreCase);
    private readonly object _gate = new();
    /// <summary>
    /// There is one queue per priority, indexed by (int)priority. Dequeue walks them from index 0,
    /// so a lower numeric priority is served first. ValidationPriority values must fall in 0..3.
    /// </summary>
    private readonly Queue<Item>[] _queues = Enumerable.Range(0, 4).Select(_ => new Queue<Item>()).ToArray();
    private readonly Dictionary<Guid, Item> _pending = new();
    private readonly SemaphoreSlim _signal = new(0);
    private readonly Thread[] _workers;
    private volatile bool _stopping;
    private int _abandoned;
    private int _processed;

    public RecoveryCoordinator(
        ISpaceStore store,
        IResourceResolver resolver,
        IIdentityCodec codec,
        TimeProvider? time = null,
        RecoveryOptions? options = null,
        Action<string>? log = null)
    {
        _store = store;
        _resolver = resolver;
        _codec = codec;
        _time = time ?? TimeProvider.System;
        _options = options ?? new RecoveryOptions();
        _log = log;
        _breaker = new CircuitBreaker(_time);
        _workers = new Thread[_options.Workers];
        for (var i = 0; i < _workers.Length; i++)
        {
            _workers[i] = new Thread(WorkerLoop)
            {
                IsBackground = true,
                Name = $"AlbeNor.Recovery.{i}",
                Priority = ThreadPriority.BelowNormal
            };
            _workers[i].Start();
        }
    }

    /// <summary>Fires when a resource's place or state genuinely changed, on the worker thread.</summary>
    public event Action<Resource>? ResourceUpdated;

    public int AbandonedCount => Volatile.Read(ref _abandoned);
    public int ProcessedCount => Volatile.Read(ref _processed);
    public int QueueLength { get { lock (_gate) return _pending.Count; } }

    public bool IsCircuitOpen(string path) => _breaker.IsOpen(CircuitBreaker.RootKey(path));

    /// <summary>Queue a space's resources for checking.</summary>
    public void ValidateSpace(Guid spaceId, ValidationPriority priority = ValidationPriority.High,
        bool force = false) =>
        Scan(() => _store.ListResourcesToValidate(spaceId, null, true), priority, force);

    /// <summary>Queue every resource, quietly, never blocking the caller on disk reads.</summary>
    public void ValidateAll(ValidationPriority priority = ValidationPriority.Low, bool force = false) =>
        Scan(() => _store.ListResourcesToValidate(null, null, true), priority, force);

    /// <summary>Re-check only what isn't currently found — the cheap startup/navigation pass.</summary>
    public void ValidateNonAvailable(ValidationPriority priority = ValidationPriority.Medium) =>
        Scan(() => _store.ListResourcesToValidate(null, null, true)
            .Where(r => r.State != ResourceState.Available).ToList(), priority, force: true);

    /// <summary>After a drive/share comes back: reset its circuits and check what was unreachable.</summary>
    public void OnVolumesChanged()
    {
        // Circuits are cleared before the re-check so resources on the returning volume actually
        // reach the disk.
        _breaker.ResetAll();
        ValidateNonAvailable(ValidationPriority.Medium);
    }

    /// <summary>Queue one resource at a priority.</summary>
    public void ValidateResource(Guid resourceId, ValidationPriority priority = ValidationPriority.High,
        bool force = false)
    {
        Enqueue(resourceId, priority, force, null);
    }

    /// <summary>
    /// Resolve at open time, with a bound: returns the (possibly updated) resource once resolution
    /// finishes, or null if it can't within <paramref name="timeout"/>. The caller opens what it
    /// has in hand regardless — this never decides whether to open, and never guesses.
    /// </summary>
    public async Task<Resource?> ResolveNowAsync(Guid resourceId, TimeSpan? timeout = null)
    {
        // Continuations run asynchronously so TrySetResult on a worker thread never runs the
        // caller's code inline on that worker.
        var completion = new TaskCompletionSource<Resource?>(TaskCreationOptions.RunContinuationsAsynchronously);
        Enqueue(resourceId, ValidationPriority.Immediate, force: true, waiter: completion);
        var done = completion.Task;
        // The default wait is one second longer than CallTimeout, so a worker that hits the
        // bounded call and gives up still has time to report Unavailable before this caller gives
        // up and gets null.
        var finished = await Task.WhenAny(done, Task.Delay(timeout ?? _options.CallTimeout + TimeSpan.FromSeconds(1)))
            .ConfigureAwait(false);
        return finished == done ? await done.ConfigureAwait(false) : null;
    }

    /// <summary>Scans run on the thread pool: enumerating every resource should never get a turn on
    /// the startup/UI thread holding a store connection.</summary>
    private void Scan(Func<IReadOnlyList<Resource>> list, ValidationPriority priority, bool force)
    {
        // The scan runs on the pool without flowing the caller's execution context, so the store
        // enumeration never runs on the calling thread.
        ThreadPool.UnsafeQueueUserWorkItem(_ =>
        {
            try
            {
                foreach (var resource in list())
                {
                    // Stopping mid-scan drops the rest of the list. Items already queued are not
                    // processed after workers exit.
                    if (_stopping) return;
                    Enqueue(resource.Id, priority, force, null);
                }
            }
            catch (Exception exception)
            {
                _log?.Invoke("Validation scan failed: " + exception.GetType().Name);
            }
        }, null);
    }

    private void Enqueue(Guid resourceId, ValidationPriority priority, bool force,
        TaskCompletionSource<Resource?>? waiter)
    {
        lock (_gate)
        {
            if (_stopping)
            {
                waiter?.TrySetResult(null);
                return;
            }

            if (_pending.TryGetValue(resourceId, out var existing))
            {
                if (waiter is not null) existing.Waiters.Add(waiter);
                existing.Force |= force;
                // A numerically equal or larger priority is no more urgent. The existing entry
                // keeps its place and only gains the waiter and force flag.
                if (priority >= existing.Priority) return;

                // Higher priority: re-file it under the stronger queue.
                existing.Superseded = true;
                var replacement = new Item(resourceId, priority, existing.Force);
                replacement.Waiters.AddRange(existing.Waiters);
                existing.Waiters.Clear();
                _pending[resourceId] = replacement;
                _queues[(int)priority].Enqueue(replacement);
                // This makes two releases for one live item. The extra wake finds nothing or
                // another item, and WorkerLoop just continues.
                _signal.Release();
                return;
            }

            var item = new Item(resourceId, priority, force);
            if (waiter is not null) item.Waiters.Add(waiter);
            _pending[resourceId] = item;
            _queues[(int)priority].Enqueue(item);
        }
        // The release happens outside the lock so a woken worker can take _gate right away.
        _signal.Release();
    }

    /// <summary>Highest priority first, skipping items that were superseded since they were queued.</summary>
    private Item? Dequeue()
    {
        lock (_gate)
        {
            foreach (var queue in _queues)
            {
                while (queue.Count > 0)
                {
                    var item = queue.Dequeue();
                    if (item.Superseded) continue;
                    // The item leaves _pending before it is processed. A request that arrives
                    // during processing therefore starts a fresh item instead of joining one that
                    // may already have read stale state.
                    _pending.Remove(item.ResourceId);
                    return item;
                }
            }
        }
        return null;
    }

    private void WorkerLoop()
    {
        while (!_stopping)
        {
            try { _signal.Wait(); }
            catch (ObjectDisposedException) { break; }
            if (_stopping) break;
            var item = Dequeue();
            if (item is null) continue;

            Resource? result = null;
            try { result = Process(item); }
            catch (Exception exception)
            {
                _log?.Invoke("Recovery step failed: " + exception.GetType().Name);
            }

            // A deferred item has not been resolved. Its waiters stay pending and travel with it,
            // and the item does not count as processed.
            if (item.Deferred)
            {
                item.Deferred = false;
                Requeue(item);
                // Give the in-flight check a moment to land before re-checking.
                Thread.Sleep(5);
                continue;
            }

            Interlocked.Increment(ref _processed);
            // Waiters get null when Process threw. Otherwise they get the stored resource, which
            // may be unchanged.
            foreach (var waiter in item.Waiters) waiter.TrySetResult(result);

            if (item.Priority == ValidationPriority.Low && _options.LowPriorityPause > TimeSpan.Zero)
                Thread.Sleep(_options.LowPriorityPause);
        }
    }

    /// <summary>Another worker is already resolving this file: come back to it shortly.</summary>
    private void Requeue(Item item)
    {
        lock (_gate)
        {
            if (_stopping) return;
            // A newer entry for the same resource was queued meanwhile. Handing over the waiters
            // lets that entry complete them, and this item is dropped.
            if (_pending.ContainsKey(item.ResourceId))
            {
                _pending[item.ResourceId].Waiters.AddRange(item.Waiters);
                return;
            }
            _pending[item.ResourceId] = item;
            _queues[(int)item.Priority].Enqueue(item);
        }
        _signal.Release();
    }

    private Resource? Process(Item item)
    {
        var resource = _store.GetResource(item.ResourceId);
        // Links and pathless resources have nothing on disk to check and are returned unchanged.
        if (resource is null || resource.Kind == ResourceKind.Url || resource.Path is null) return resource;

        var now = _time.GetUtcNow();
        // Within MinRecheck of a successful check, an Available resource is trusted without
        // touching disk. Force or Immediate bypass this. For example, with MinRecheck of 5
        // minutes, a resource verified 2 minutes ago is returned as is.
        if (!item.Force && item.Priority != ValidationPriority.Immediate
            && resource.State == ResourceState.Available
            && resource.LastVerifiedUtc is { } verified
            && now - verified < _options.MinRecheck)
            return resource;

        var root = CircuitBreaker.RootKey(resource.Path);
        ResolutionResult result;
        // With an open circuit the disk is not touched at all. The result is Unavailable, never
        // Missing.
        if (_breaker.IsOpen(root))
        {
            result = new ResolutionResult(ResolutionKind.Unavailable,
                Reason: IsNetwork(resource.Path) ? StateReasons.Network : StateReasons.DriveOffline);
        }
        else if (AbandonedCount >= _options.MaxAbandoned)
        {
            _log?.Invoke("Too many stalled filesystem calls; skipping new work until they clear.");
            return resource;
        }
        else if (!_inFlightRoots.TryAdd(root, 0))
        {
            // Another worker is already resolving this root; retry shortly once it clears.
            item.Deferred = true;
            return null;
        }
        else
        {
            var tracked = ToTracked(resource);
            var call = Task.Factory.StartNew(() => _resolver.Resolve(tracked),
                CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);
            bool finished;
            try { finished = call.Wait(_options.CallTimeout); }
            catch (AggregateException) { _inFlightRoots.TryRemove(root, out _); _log?.Invoke("Resolver threw: " + call.Exception?.GetBaseException().GetType().Name); return resource; }

            if (!finished)
            {
                // The thread is genuinely stuck: count it, let it leak, and stop talking to this root
                // until it recovers. The UI never waited and never gets to wait.
                Interlocked.Increment(ref _abandoned);
                // The count drops only when the stuck call eventually returns, so AbandonedCount
                // tracks threads that are still blocked.
                _ = call.ContinueWith(_ => Interlocked.Decrement(ref _abandoned), TaskScheduler.Default);
                _breaker.RecordTimeout(root);
                _inFlightRoots.TryRemove(root, out _);
                _log?.Invoke("Filesystem call stalled; root " + root + " cooled.");
                result = new ResolutionResult(ResolutionKind.Unavailable,
                    Reason: IsNetwork(resource.Path) ? StateReasons.Network : StateReasons.DriveOffline);
            }
            else
            {
                _breaker.RecordSuccess(root);
                _inFlightRoots.TryRemove(root, out _);
                // Reading Result here cannot block, because Wait returned true.
                result = call.Result;
            }
        }

        return Apply(resource, result);
    }

    private Resource? Apply(Resource before, ResolutionResult result)
    {
        var application = result.Kind switch
        {
            // Only record an identity we don't already have: confirming the same item again must
            // not rewrite (and look like a change to) the stored fingerprint.
            ResolutionKind.Verified => WithIdentityIfFirst(before, result,
                new ResolutionApplication(ResourceState.Available, MarkVerified: true)),
            ResolutionKind.Followed => WithIdentity(result, new ResolutionApplication(
                ResourceState.Available,
                MarkVerified: true,
                NewPath: result.NewPath,
                NewName: NameOf(result.NewPath!),
                History: ResourceHistoryKind.Followed)),
            ResolutionKind.Adopted => WithIdentity(result, new ResolutionApplication(
                ResourceState.Available,
                MarkVerified: true,
                History: ResourceHistoryKind.Confirmed)),
            _ => new ResolutionApplication(result.State, result.Reason)
        };

        // Never settle on a place inside the recycle bin: "still there" about an item on its way
        // out isn't recovery. Fall back to the last place that was actually ours.
        if (result.Kind != ResolutionKind.Followed && before.Path is not null && SystemTrash.IsInTrash(before.Path)
            && LastRealLocation(before) is { } previous)
        {
            // Inside the trash, the most recent non-trash path from history replaces the place to
            // be saved. A Followed result keeps its own new path.
            application = application with { NewPath = previous, NewName = NameOf(previous) };
        }

        // A false return leaves the stored row as ApplyResolution left it. The pre-resolution copy
        // is returned and no event fires.
        if (!_store.ApplyResolution(before.Id, application))
        {
            // Identity collision: the resource stays put but is marked possibly changed, never Missing.
            _log?.Invoke("Resolution could not be saved (identity collision); left unchanged.");
            return before;
        }

        var updated = _store.GetResource(before.Id);
        // The event fires only when a user-visible field differs, so a plain re-verification stays
        // silent.
        if (updated is not null && (updated.State != before.State
            || updated.StateReason != before.StateReason
            || updated.Path != before.Path
            || updated.Name != before.Name))
            ResourceUpdated?.Invoke(updated);
        return updated;
    }

    /// <summary>The most recent path this resource used to live at, other than the bin.</summary>
    private string? LastRealLocation(Resource resource) => _store.GetHistory(resource.Id)
        .Select(h => h.OldPath)
        .FirstOrDefault(path => !string.IsNullOrWhiteSpace(path) && !SystemTrash.IsInTrash(path!));

    private ResolutionApplication WithIdentity(ResolutionResult result, ResolutionApplication application)
    {
        if (result.NewSnapshot is null) return application;
        var (volume, fileId, version, json) = IdentityFields.From(result.NewSnapshot, _codec);
        return application with
        {
            NewVolumeId = volume, NewNativeId = fileId, NewIdentityVersion = version, NewIdentityJson = json
        };
    }

    private ResolutionApplication WithIdentityIfFirst(Resource before, ResolutionResult result,
        ResolutionApplication application) =>
        before.IdentityJson is null ? WithIdentity(result, application) : application;

    private TrackedLocation ToTracked(Resource resource)
    {
        FileIdentitySnapshot? snapshot = null;
        if (resource.IdentityJson is not null)
            _ = _codec.TryDecode(resource.IdentityVersion, resource.IdentityJson, out snapshot);
        return new TrackedLocation(resource.Kind, resource.Path!, snapshot, resource.TrustPath);
    }

    /// <summary>
    /// Paths starting with two backslashes are UNC shares. They are reported as "network" rather
    /// than "drive_offline".
    /// </summary>
    private static bool IsNetwork(string path) => path.StartsWith("\\\\", StringComparison.Ordinal);

    private static string NameOf(string path)
    {
        // Lengths of 3 or less, such as "C:\", keep their separator. A drive root yields an empty
        // file name and falls back to the whole path. For example, "C:\Docs\" becomes "Docs",
        // while "C:\" stays "C:\".
        var trimmed = path.Length > 3 ? path.TrimEnd('\\', '/') : path;
        var name = Path.GetFileName(trimmed);
        return string.IsNullOrEmpty(name) ? path : name;
    }

    public void Dispose()
    {
        // Setting the flag under _gate means no Enqueue or Requeue can add work after it. A late
        // ResolveNowAsync gets null at once.
        lock (_gate) _stopping = true;
        // There is one release per worker so each blocked Wait returns and sees _stopping.
        _signal.Release(_workers.Length);
        // Each join is bounded, so Dispose returns even if a worker is stuck inside a filesystem
        // call.
        foreach (var worker in _workers) worker.Join(TimeSpan.FromMilliseconds(300));
        // Leaked (abandoned) threads are intentionally not joined.
    }

    private sealed class Item(Guid resourceId, ValidationPriority priority, bool force)
    {
        public Guid ResourceId { get; } = resourceId;
        public ValidationPriority Priority { get; set; } = priority;
        public bool Force { get; set; } = force;
        public bool Superseded { get; set; }
        public bool Deferred { get; set; }
        public List<TaskCompletionSource<Resource?>> Waiters { get; } = [];
    }
}

/// <summary>Everything the resolver needs to know about a resource's last known place.</summary>
public sealed record TrackedLocation(
    ResourceKind Kind,
    string Path,
    FileIdentitySnapshot? Snapshot,
    bool TrustPath);

/// <summary>What resolution found about a resource right now.</summary>
public sealed record ResolutionResult(
    ResolutionKind Kind,
    string? NewPath = null,
    FileIdentitySnapshot? NewSnapshot = null,
    string? Reason = null)
{
    /// <summary>
    /// Any kind not listed, including future ones, maps to Changed rather than a harsher state.
    /// </summary>
    public ResourceState State => Kind switch
    {
        ResolutionKind.Verified or ResolutionKind.Followed or ResolutionKind.Adopted => ResourceState.Available,
        ResolutionKind.Unavailable => ResourceState.Unavailable,
        ResolutionKind.NeedsFind => ResourceState.NeedsFind,
        _ => ResourceState.Changed
    };
}
