/*
 * Keeps a persistent queue of BitTorrent transfers and runs each one through the injected
 * ITorrentDownloader. Each job is stored as one JSON record in a store directory, with any cached
 * .torrent bytes kept under a metadata subfolder. Public methods initialize lazily, then take a
 * single-slot semaphore for every read or change. Each change writes the record atomically before
 * the in-memory job is replaced. A background pump started by InitializeAsync sweeps every 200 ms
 * and admits queued jobs oldest first, up to a concurrency limit and skipping output directories
 * that overlap a running one. RunAsync streams progress into the in-memory record and publishes
 * the terminal state, and ShutdownAsync cancels a shared token and waits for the pump and every
 * running transfer.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Galtevel.Abstractions.Components.FileSystem;
using Galtevel.Modules.Bittorrent.Abstractions;
using Galtevel.Modules.Bittorrent.Models;
using Galtevel.Modules.Downloader.Abstractions;
using Galtevel.Modules.Downloader.Models;

namespace Galtevel.Modules.Bittorrent.Components;

/// <summary>
/// Most settings are delegates read at the moment of use. storeDirectory is read once during
/// initialization. concurrencyLimit and isShuttingDown are read on every pump sweep.
/// appDataDirectory is read on every save and restore. canResumeOnStartup decides whether
/// interrupted jobs are queued again. storageWrites and fileIo wrap the transfer itself.
/// </summary>
public sealed class BtDownloadManager(
    ITorrentDownloader downloader,
    Func<string> storeDirectory,
    Func<int>? concurrencyLimit = null,
    Func<bool>? isShuttingDown = null,
    Func<string>? appDataDirectory = null,
    Func<BtDownloadJob, CancellationToken, Task<bool>>? canResumeOnStartup = null,
    IStorageWriteGuard? storageWrites = null,
    IFileIoObservationProvider? fileIo = null) : IBtDownloadManager, IAsyncDisposable
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    /// <summary>
    /// Guards _jobs, _active and both flags, and the progress callback takes it too. It is not
    /// reentrant, so public methods call InitializeAsync before taking it, and code that already
    /// holds it uses the private QueueAgainAsync overload.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Hot records keyed by the 32-character hex id. StoredJob.Job is replaced with with-copies,
    /// and callers only ever receive Snapshot copies.
    /// </summary>
    private readonly Dictionary<string, StoredJob> _jobs = new(StringComparer.Ordinal);
    /// <summary>
    /// Transfers currently inside RunAsync. Its count is what the pump compares with the
    /// concurrency limit, and RunAsync removes its own entry in its finally block.
    /// </summary>
    private readonly Dictionary<string, ActiveTransfer> _active = new(StringComparer.Ordinal);
    /// <summary>
    /// Canceled by ShutdownAsync. Every transfer token is linked to it, and the pump's waits end on
    /// it.
    /// </summary>
    private readonly CancellationTokenSource _shutdown = new();
    /// <summary>
    /// Set to the full store path in InitializeAsync. Until then it is empty, so RecordPath and
    /// ResolveMetadata depend on initialization having run.
    /// </summary>
    private string _directory = "";
    private Task? _pump;
    private bool _initialized;
    /// <summary>
    /// Set only by ShutdownAsync. Afterwards initialization throws ObjectDisposedException and
    /// ThrowIfStopping rejects new work.
    /// </summary>
    private bool _stopping;

    /// <summary>
    /// Idempotent under the gate. Records are collected in a local list and added to _jobs only
    /// after every file has parsed. A corrupt record therefore throws without leaving a partial
    /// set, and _initialized stays false so the next call starts over.
    /// </summary>
    public async Task InitializeAsync(CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct);
        try
        {
            if (_initialized) return;
            ObjectDisposedException.ThrowIf(_stopping, this);
            _directory = Path.GetFullPath(storeDirectory());
            Directory.CreateDirectory(_directory);
            Directory.CreateDirectory(Path.Combine(_directory, "metadata"));
            // On non-Windows systems this leaves only owner read, write and execute permission on
            // the store and metadata folders.
            RestrictDirectory(_directory);
            RestrictDirectory(Path.Combine(_directory, "metadata"));
            var loaded = new List<StoredJob>();
            // Only top-level record files are enumerated, so the .torrent files in the metadata
            // subfolder are never parsed as records.
            foreach (var file in Directory.EnumerateFiles(_directory, "*.json"))
            {
                var stored = JsonSerializer.Deserialize<StoredJob>(await File.ReadAllTextAsync(file, ct), JsonOptions)
                    ?? throw new InvalidDataException("A BitTorrent download record could not be read.");
                // The file name must equal the job id, and the id must be a GUID in "N" format.
                // This keeps RecordPath mapping exactly one file per job, and a renamed or copied
                // record stops initialization.
                if (!Guid.TryParseExact(stored.Job.Id, "N", out _) || Path.GetFileNameWithoutExtension(file) != stored.Job.Id)
                    throw new InvalidDataException("A BitTorrent download record has an invalid identity.");
                // AppData-relative paths are turned back into absolute ones before any status or
                // path is used.
                stored = RestoreAppDataPaths(stored);
                if (stored.Job.Status is BtDownloadStatus.Queued or BtDownloadStatus.Running or BtDownloadStatus.Stopping)
                {
                    // An interrupted transfer is queued again only if it was not being stopped
                    // and the host still allows it to continue.
                    var resume = stored.Job.Status != BtDownloadStatus.Stopping &&
                        (canResumeOnStartup is null || await canResumeOnStartup(Snapshot(stored.Job), ct));
                    // For example, a record saved as Running at 40% with a speed becomes Queued,
                    // or Stopped if resuming is refused. Speed and peers are cleared and the
                    // percentage is kept.
                    stored.Job = stored.Job with
                    {
                        Status = resume ? BtDownloadStatus.Queued : BtDownloadStatus.Stopped,
                        Stage = resume ? "Queued" : "Stopped",
                        SpeedBytesPerSecond = null,
                        Peers = null,
                        UpdatedAt = DateTime.UtcNow
                    };
                    // Saved straight away so the disk record agrees with the state that will be
                    // loaded. A save failure aborts initialization.
                    await SaveAsync(stored);
                }

                loaded.Add(stored);
            }

            foreach (var stored in loaded) _jobs.Add(stored.Job.Id, stored);
            _initialized = true;
            // Started only once, on the thread pool, because _initialized blocks later calls
            // before this point.
            _pump = Task.Run(PumpAsync);
        }
        finally { _gate.Release(); }
    }

    public async Task<IReadOnlyList<BtDownloadJob>> ListAsync(CancellationToken ct = default)
    {
        await InitializeAsync(ct);
        return await ReadSnapshotAsync(ct);
    }

    /// <summary>
    /// Does not initialize, so before InitializeAsync has run it returns an empty list. Results are
    /// sorted newest first by CreatedAt.
    /// </summary>
    public async Task<IReadOnlyList<BtDownloadJob>> ReadSnapshotAsync(CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct);
        try { return _jobs.Values.Select(s => s.Job).Select(Snapshot).OrderByDescending(x => x.CreatedAt).ToArray(); }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Also skips initialization. Returns unfinished jobs, plus jobs whose download task id is in
    /// activeParents or whose id was observed. Each copy has Files replaced by an empty array, so
    /// no file lists are returned.
    /// </summary>
    public async Task<IReadOnlyList<BtDownloadJob>> ReadActiveStatusAsync(
        IReadOnlySet<int> activeParents,
        CancellationToken ct,
        IReadOnlySet<string>? observedIds = null)
    {
        await _gate.WaitAsync(ct);
        try
        {
            return _jobs.Values.Select(s => s.Job).Where(j => j.Status is BtDownloadStatus.Queued
                or BtDownloadStatus.Running or BtDownloadStatus.Stopping ||
                (j.DownloadTaskId.HasValue && activeParents.Contains(j.DownloadTaskId.Value)) ||
                (observedIds is not null && observedIds.Contains(j.Id))).Select(j => j with { Files = [] }).ToArray();
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Returns a Snapshot copy, or null for an unknown id.
    /// </summary>
    public async Task<BtDownloadJob?> GetAsync(string id, CancellationToken ct = default)
    {
        await InitializeAsync(ct);
        await _gate.WaitAsync(ct);
        try { return _jobs.TryGetValue(id, out var stored) ? Snapshot(stored.Job) : null; }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Linear scan with ordinal equality. A null key matches the first record that has no
    /// idempotency key.
    /// </summary>
    public async Task<BtDownloadJob?> FindByIdempotencyKeyAsync(string key, CancellationToken ct = default)
    {
        await InitializeAsync(ct);
        await _gate.WaitAsync(ct);
        try
        {
            var stored = _jobs.Values.FirstOrDefault(x => x.IdempotencyKey == key);
            return stored is null ? null : Snapshot(stored.Job);
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Validation and hashing run before the gate is taken. With a key already in use, the call
    /// returns the existing job (refreshed when allowed) instead of creating a second one, or
    /// throws when the request differs. Without a key, every call creates a new job.
    /// </summary>
    public async Task<BtDownloadJob> EnsureQueuedAsync(BtDownloadRequest request, CancellationToken ct = default)
    {
        request = Validate(request);
        var payloadHash = HashPayload(request);
        await InitializeAsync(ct);
        await _gate.WaitAsync(ct);
        try
        {
            ThrowIfStopping();
            if (request.IdempotencyKey is not null)
            {
                var existing = _jobs.Values.FirstOrDefault(x => x.IdempotencyKey == request.IdempotencyKey);
                if (existing is not null)
                {
                    // For example, reusing a key with a different magnet link changes the payload
                    // hash, so the call throws. A differing output directory or owner field throws
                    // the same way.
                    if (existing.PayloadHash != payloadHash || !SamePath(
                            existing.Job.OutputDirectory,
                            request.OutputDirectory) ||
                        existing.Job.SourceKind != request.SourceKind ||
                        existing.Job.SourceId != request.SourceId ||
                        existing.Job.WorkflowRunId != request.WorkflowRunId ||
                        existing.Job.WorkflowDefinitionId != request.WorkflowDefinitionId ||
                        existing.Job.DownloadTaskId != request.DownloadTaskId ||
                        existing.Job.DownloadResultId != request.DownloadResultId)
                    {
                        throw new InvalidOperationException(
                            "The BitTorrent request key is already used for different content, ownership or a different output directory.");
                    }

                    // Timeout and write context are refreshed only for finished jobs, so queued or
                    // running jobs keep their settings. A request with no write context never
                    // counts as a difference.
                    if ((existing.Timeout != request.Timeout || (request.WriteContext is not null
                            && existing.WriteContext != request.WriteContext)) &&
                        existing.Job.Status is BtDownloadStatus.Stopped or BtDownloadStatus.Completed or BtDownloadStatus.Failed)
                    {
                        var refreshed = existing with
                        {
                            Timeout = request.Timeout,
                            WriteContext = request.WriteContext ?? existing.WriteContext,
                            Job = existing.Job with { UpdatedAt = DateTime.UtcNow }
                        };
                        // Only a finished record is refreshed here; persisting it does not start
                        // the transfer again.
                        await SaveAsync(refreshed);
                        // StoredJob properties other than Job are init-only, so the dictionary
                        // entry is replaced with the new instance.
                        _jobs[existing.Job.Id] = existing = refreshed;
                    }

                    return Snapshot(existing.Job);
                }
            }

            var id = Guid.NewGuid().ToString("N");
            var now = DateTime.UtcNow;
            // For a new job, Name defaults to "BT " plus the first 8 hex characters of the id.
            // IsLinked is false only for a manual job with no key, source id or owner ids.
            var job = new BtDownloadJob
            {
                Id = id,
                Name = request.Name ?? $"BT {id[..8]}",
                Status = BtDownloadStatus.Queued,
                OutputDirectory = request.OutputDirectory,
                CreatedAt = now,
                UpdatedAt = now,
                SourceKind = request.SourceKind,
                SourceId = request.SourceId,
                WorkflowRunId = request.WorkflowRunId,
                WorkflowDefinitionId = request.WorkflowDefinitionId,
                DownloadTaskId = request.DownloadTaskId,
                DownloadResultId = request.DownloadResultId,
                IsLinked = request.IdempotencyKey is not null || request.SourceKind != "manual" ||
                    request.SourceId is not null || request.WorkflowRunId.HasValue ||
                    request.DownloadTaskId.HasValue || request.DownloadResultId.HasValue
            };
            // When the request has no write context, the ambient StorageWriteScope.Current at
            // queuing time is captured instead.
            var stored = new StoredJob
            {
                Job = job,
                WriteContext = request.WriteContext ?? StorageWriteScope.Current,
                IdempotencyKey = request.IdempotencyKey,
                PayloadHash = payloadHash,
                MagnetUri = request.MagnetUri,
                TorrentUrl = request.TorrentUrl,
                Timeout = request.Timeout,
                MetadataFile = request.Metadata is null ? null : $"metadata/{id}.torrent"
            };
            // The metadata file is written before the record, so a saved record never refers to a
            // metadata file that was not written. If the record save then fails, the metadata file
            // stays on disk.
            if (stored.MetadataFile is not null)
                await WriteAtomicAsync(ResolveMetadata(stored.MetadataFile), request.Metadata!);
            // The record is saved before the job is tracked in memory, so a failed save leaves no
            // in-memory job. The pump picks up the new Queued job on its next sweep.
            await SaveAsync(stored); _jobs.Add(id, stored);
            return Snapshot(job);
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// A running job is marked Stopping and persisted, its token is canceled, and RunAsync's
    /// completion is awaited. A queued job goes straight to Stopped. Any other status is left
    /// unchanged.
    /// </summary>
    public async Task<BtDownloadJob> StopAsync(string id, CancellationToken ct = default)
    {
        await InitializeAsync(ct);
        await _gate.WaitAsync(ct);
        Task? active;
        try
        {
            var stored = GetRequired(id);
            if (_active.TryGetValue(id, out var transfer))
            {
                await CommitJobAsync(stored, stored.Job with
                {
                    Status = BtDownloadStatus.Stopping,
                    Stage = "Stopping",
                    UpdatedAt = DateTime.UtcNow
                });
                // The canceled linked token ends the download. RunAsync then sees Stopping and
                // records Stopped rather than Failed.
                transfer.Cancellation.Cancel(); active = transfer.Completion.Task;
            }
            else if (stored.Job.Status == BtDownloadStatus.Queued)
            {
                await CommitJobAsync(stored, stored.Job with
                {
                    Status = BtDownloadStatus.Stopped,
                    Stage = "Stopped",
                    UpdatedAt = DateTime.UtcNow
                });
                active = null;
            }
            else active = null;
        }
        finally { _gate.Release(); }
        // The wait happens after the gate is released, because RunAsync needs the gate to publish
        // the terminal state. ct only abandons the wait; the stop still proceeds.
        if (active is not null) await active.WaitAsync(ct);
        // Reading again after the wait returns the terminal snapshot written by RunAsync.
        return await GetAsync(id, ct) ?? throw new KeyNotFoundException();
    }

    /// <summary>
    /// Continues a stopped or failed job and keeps its progress. A completed job is left as it is.
    /// </summary>
    public Task<BtDownloadJob> ResumeAsync(string id, CancellationToken ct = default)
        => QueueAgainAsync(id, false, ct);

    /// <summary>
    /// Queues the job again with its progress reset. This also applies to completed jobs.
    /// </summary>
    public Task<BtDownloadJob> RecheckAsync(string id, CancellationToken ct = default)
        => QueueAgainAsync(id, true, ct);

    /// <summary>
    /// Read-only. It neither initializes nor checks shutdown, so before initialization it always
    /// returns null.
    /// </summary>
    public async Task<BtDownloadJob?> InspectLegacyWorkflowMagnetAsync(
        BtLegacyWorkflowMagnet dispatch, CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct);
        try { return MatchLegacyWorkflowMagnet(dispatch) is { } match ? Snapshot(match.Job) : null; }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Returns null when nothing matches or the match is Stopping. Only Stopped or Failed matches
    /// are queued again. Queued, Running and Completed matches are returned unchanged.
    /// </summary>
    public async Task<BtDownloadJob?> ResumeLegacyWorkflowMagnetAsync(
        BtLegacyWorkflowMagnet dispatch, CancellationToken ct = default)
    {
        await InitializeAsync(ct);
        await _gate.WaitAsync(ct);
        try
        {
            ThrowIfStopping();
            if (MatchLegacyWorkflowMagnet(dispatch) is not { Job.Status: not BtDownloadStatus.Stopping }
                stored)
                return null;
            if (stored.Job.Status is BtDownloadStatus.Stopped or BtDownloadStatus.Failed)
            {
                // Fallback execution has been suspended until now. A canceled or stale callback
                // must therefore not revive that child, charge its budget or issue an eventless
                // continuation to a workflow claim lost during the restart interval.
                if (storageWrites is not null)
                    await storageWrites.CheckAsync(stored.Job.OutputDirectory, WriteContext(stored), ct);
                // Checked after the awaited storage check and before any state change, so a late
                // cancellation leaves nothing queued.
                ct.ThrowIfCancellationRequested();
                await QueueAgainAsync(stored, false);
            }

            return Snapshot(stored.Job);
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Matching is strict. The job with this id must be a linked workflow job with no run,
    /// definition, task or result ids, and no write context. Its source id must equal the operation
    /// id and its key must be "operation:attempt", for example "op7:2". It must use only the same
    /// magnet link and output directory. No other job may share its key or source id, or use an
    /// overlapping directory. Any mismatch returns null.
    /// </summary>
    private StoredJob? MatchLegacyWorkflowMagnet(BtLegacyWorkflowMagnet dispatch)
    {
        if (_jobs.TryGetValue(dispatch.JobId, out var stored) &&
            stored.Job is { SourceKind: "workflow", WorkflowRunId: null, WorkflowDefinitionId: null,
                DownloadTaskId: null, DownloadResultId: null, IsLinked: true } &&
            stored.Job.SourceId == dispatch.OperationId && stored.IdempotencyKey ==
            FormattableString.Invariant($"{dispatch.OperationId}:{dispatch.Attempt}") &&
            stored.WriteContext is null)
            if (stored.MagnetUri == dispatch.MagnetUri &&
                stored.TorrentUrl is null && stored.MetadataFile is null &&
                stored.PayloadHash == HashPayload(new()
                {
                    MagnetUri = dispatch.MagnetUri,
                    OutputDirectory = dispatch.OutputDirectory
                }) &&
                SamePath(stored.Job.OutputDirectory, dispatch.OutputDirectory) &&
                !_jobs.Values.Any(other => other != stored && (other.IdempotencyKey == stored.IdempotencyKey ||
                    other.Job.SourceId == dispatch.OperationId ||
                    DirectoriesOverlap(other.Job.OutputDirectory, dispatch.OutputDirectory))))
                return stored;
        return null;
    }

    /// <summary>
    /// Stopping throws. Stopped and Failed jobs are queued again, and Completed jobs only when
    /// recheck is set. Queued and Running jobs are returned unchanged.
    /// </summary>
    private async Task<BtDownloadJob> QueueAgainAsync(string id, bool recheck, CancellationToken ct)
    {
        await InitializeAsync(ct);
        await _gate.WaitAsync(ct);
        try
        {
            ThrowIfStopping();
            var stored = GetRequired(id);
            if (stored.Job.Status == BtDownloadStatus.Stopping)
                throw new InvalidOperationException("Wait for the BitTorrent download to stop before continuing it.");
            // A full recheck can be requested for an already completed transfer so the caller can
            // re-observe its artifacts. Continuing a completed transfer is idempotent and must
            // remain a no-op; otherwise manual and workflow-cache completions would be forced onto
            // stale output trees during ordinary deduplicating reuse.
            if (stored.Job.Status is BtDownloadStatus.Stopped or BtDownloadStatus.Failed ||
                (recheck && stored.Job.Status == BtDownloadStatus.Completed))
                await QueueAgainAsync(stored, recheck);
            return Snapshot(stored.Job);
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Caller must hold the gate. Clears error, speed, peers and CompletedAt, then persists through
    /// CommitJobAsync.
    /// </summary>
    private Task QueueAgainAsync(StoredJob stored, bool recheck)
    {
        var job = stored.Job with
        {
            Status = BtDownloadStatus.Queued,
            Stage = "Queued",
            Error = null,
            SpeedBytesPerSecond = null,
            Peers = null,
            UpdatedAt = DateTime.UtcNow,
            CompletedAt = null
        };
        // These are set after the with-copy. For example, a recheck of a completed job at 100%
        // becomes 0% with no bytes and no files, while resuming a job that failed at 63% keeps
        // 63%.
        job.Percentage = recheck ? 0 : stored.Job.Percentage;
        job.CompletedBytes = recheck ? null : stored.Job.CompletedBytes;
        job.Files = recheck ? [] : stored.Job.Files;
        return CommitJobAsync(stored, job);
    }

    /// <summary>
    /// Deletes only jobs that allow it and have no idempotency key. The record file goes first,
    /// then the in-memory entry, then any metadata file. Downloaded output is not touched.
    /// </summary>
    public async Task DeleteAsync(string id, CancellationToken ct = default)
    {
        await InitializeAsync(ct);
        await _gate.WaitAsync(ct);
        try
        {
            var stored = GetRequired(id);
            if (!stored.Job.CanDelete || stored.IdempotencyKey is not null)
                throw new InvalidOperationException("Only finished or stopped unlinked BitTorrent downloads can be removed.");
            File.Delete(RecordPath(id));
            _jobs.Remove(id);
            if (stored.MetadataFile is not null) File.Delete(ResolveMetadata(stored.MetadataFile));
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Polls GetAsync every 200 ms. progress runs on the first pass and whenever UpdatedAt changes,
    /// and exceptions it throws propagate. Completed returns the job, Stopped or Failed throws
    /// BtDownloadJobException, and Queued, Running and Stopping keep looping.
    /// </summary>
    public async Task<BtDownloadJob> WaitForCompletionAsync(
        string id, Func<BtDownloadJob, Task>? progress = null, bool stopOnCancellation = false, CancellationToken ct = default)
    {
        DateTime? updatedAt = null;
        try
        {
            while (true)
            {
                ct.ThrowIfCancellationRequested();
                var job = await GetAsync(id, ct) ?? throw new KeyNotFoundException("The BitTorrent download does not exist.");
                if (progress is not null && (updatedAt is null || updatedAt.Value != job.UpdatedAt))
                {
                    await progress(job);
                    updatedAt = job.UpdatedAt;
                }

                if (job.Status == BtDownloadStatus.Completed) return job;
                if (job.Status is BtDownloadStatus.Stopped or BtDownloadStatus.Failed)
                    throw new BtDownloadJobException(job);
                await Task.Delay(200, ct);
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // The stop uses CancellationToken.None so the already-canceled ct cannot abort it. An
            // OperationCanceledException raised while ct is not canceled skips this path.
            if (stopOnCancellation) await StopAsync(id, CancellationToken.None);
            throw;
        }
    }

    public async Task ShutdownAsync(CancellationToken ct = default)
    {
        Task? pump;
        Task[] active;
        // Waited without a token so the shutdown flags are always set.
        await _gate.WaitAsync();
        try
        {
            _stopping = true;
            _shutdown.Cancel();
            // Only transfers running at this moment are collected. The pump cannot admit more,
            // because it checks _stopping and its gate wait ends on _shutdown.
            active = _active.Values.Select(x => x.Completion.Task).ToArray();
            pump = _pump;
        }
        finally { _gate.Release(); }

        try
        {
            // ct limits only these waits. The finally block still waits for transfers when the
            // pump wait throws.
            if (pump is not null)
                await pump.WaitAsync(ct);
        }
        finally
        {
            await Task.WhenAll(active).WaitAsync(ct);
        }
    }

    /// <summary>
    /// Waits without a token, so disposal lasts until every transfer has finished.
    /// </summary>
    public async ValueTask DisposeAsync() => await ShutdownAsync();

    /// <summary>
    /// Each sweep takes the gate with the shutdown token, stops on _stopping or host shutdown, and
    /// admits queued jobs. It then waits 200 ms outside the gate. Shutdown cancellation ends the
    /// loop quietly; any other exception faults _pump, and ShutdownAsync observes it.
    /// </summary>
    private async Task PumpAsync()
    {
        try
        {
            while (true)
            {
                await _gate.WaitAsync(_shutdown.Token);
                try
                {
                    if (_stopping || (isShuttingDown?.Invoke() ?? false)) break;
                    // For example, a missing limit gives 2, zero gives 1 and 100 gives 64.
                    var limit = Math.Clamp(concurrencyLimit?.Invoke() ?? 2, 1, 64);
                    var queued = _jobs.Values.Where(x => x.Job.Status == BtDownloadStatus.Queued)
                        .OrderBy(x => x.Job.CreatedAt).ToArray();
                    // Jobs skipped for overlap do not use a slot, so a later queued job may start
                    // first.
                    for (var index = 0; index < queued.Length && _active.Count < limit; index++)
                    {
                        var stored = queued[index];
                        // A transfer whose output directory overlaps a running one waits for a later sweep.
                        var destination = CanonicalDirectory(stored.Job.OutputDirectory);
                        // Canonical paths resolve directory links. An active /data/a blocks
                        // /data/a/b but not /data/ab, because IsWithin requires a separator after
                        // the root.
                        if (_active.Keys.Any(id => DirectoriesOverlap(
                                destination, CanonicalDirectory(_jobs[id].Job.OutputDirectory))))
                            continue;
                        try
                        {
                            await CommitJobAsync(stored, stored.Job with
                            {
                                Status = BtDownloadStatus.Running,
                                Stage = "Starting",
                                UpdatedAt = DateTime.UtcNow
                            });
                        }
                        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
                        {
                            // The cold record remains queued for a later retry; do not charge the
                            // unfinished transfer while the host cannot persist its authoritative state.
                            MarkPersistenceFailure(stored);
                            continue;
                        }
                        // Linked, so both StopAsync and shutdown cancel the transfer.
                        var active = new ActiveTransfer(CancellationTokenSource.CreateLinkedTokenSource(_shutdown.Token));
                        _active.Add(stored.Job.Id, active);
                        // Not awaited. RunAsync catches download errors itself and signals
                        // Completion, which StopAsync and ShutdownAsync wait on.
                        _ = Task.Run(() => RunAsync(stored, active));
                    }
                }
                finally { _gate.Release(); }
                await Task.Delay(200, _shutdown.Token);
            }
        }
        catch (OperationCanceledException) when (_shutdown.IsCancellationRequested)
        {
        }
    }

    /// <summary>
    /// Builds the engine request from the stored fields and runs it, either directly or wrapped by
    /// storageWrites for the output directory. Any exception becomes a fixed message from
    /// SafeError. The terminal status is then decided under the gate.
    /// </summary>
    private async Task RunAsync(StoredJob stored, ActiveTransfer active)
    {
        string? error = null;
        TorrentDownloadResult? result = null;
        try
        {
            var context = WriteContext(stored);
            // File I/O observation stays active for the rest of the try block, including the
            // download.
            using var readContext = FileIoObservationScope.Enter(fileIo, context);
            var request = new TorrentDownloadRequest
            {
                MagnetUri = stored.MagnetUri,
                TorrentUrl = stored.TorrentUrl,
                Metadata = stored.MetadataFile is null ? null : await File.ReadAllBytesAsync(
                    ResolveMetadata(stored.MetadataFile), active.Cancellation.Token),
                WorkingDirectory = stored.Job.OutputDirectory,
                // The durable Job directory is the selected parent, while engines may
                // expose the torrent under a sanitized or deduplicated root name.
                UseWorkingDirectoryAsDestination = true,
                Timeout = stored.Timeout
            };
            // A local function so storageWrites can call it with the token it chooses.
            Task<TorrentDownloadResult> Download(CancellationToken token) =>
                downloader.DownloadAsync(request, async progress =>
                {
                    // Once the transfer is canceled, this wait throws OperationCanceledException
                    // back into the downloader.
                    await _gate.WaitAsync(active.Cancellation.Token);
                    try
                    {
                        // Progress applies only while Running, so a Stopping mark set by StopAsync
                        // is not overwritten. For example, a reported 104.5% is stored as 100.
                        if (stored.Job.Status == BtDownloadStatus.Running)
                            stored.Job = stored.Job with
                            {
                                Stage = progress.Stage,
                                Percentage = Math.Clamp(progress.Percentage, 0, 100),
                                CompletedBytes = progress.CompletedBytes,
                                TotalBytes = progress.TotalBytes,
                                SpeedBytesPerSecond = progress.SpeedBytesPerSecond,
                                Peers = progress.Peers,
                                UpdatedAt = DateTime.UtcNow
                            };
                    }
                    finally { _gate.Release(); }
                }, token);
            result = storageWrites is null
                ? await Download(active.Cancellation.Token)
                : await storageWrites.RunAsync([stored.Job.OutputDirectory], context, Download,
                    active.Cancellation.Token);
        }
        catch (Exception exception)
        {
            error = SafeError(exception);
        }

        // Publish the terminal record under the gate before releasing the admission slot,
        // so a waiter that wakes immediately reads the terminal snapshot.
        await _gate.WaitAsync();
        try
        {
            // Stop and shutdown take precedence over error and success. Stopping becomes Stopped,
            // even if the download had just finished. Shutdown alone becomes Queued so the job can
            // continue after a restart.
            if (stored.Job.Status == BtDownloadStatus.Stopping || _shutdown.IsCancellationRequested)
            {
                var stopped = stored.Job.Status == BtDownloadStatus.Stopping;
                stored.Job = stored.Job with
                {
                    Status = stopped ? BtDownloadStatus.Stopped : BtDownloadStatus.Queued,
                    Stage = stopped ? "Stopped" : "Queued",
                    SpeedBytesPerSecond = null,
                    Peers = null,
                    UpdatedAt = DateTime.UtcNow
                };
            }
            else if (error is not null)
            {
                // For example, an error reported during the "Hashing" stage is recorded with the
                // stage "FailedWhileHashing".
                stored.Job = stored.Job with
                {
                    Status = BtDownloadStatus.Failed,
                    Stage = stored.Job.Stage == "Hashing" ? "FailedWhileHashing" : "Failed",
                    Error = error,
                    SpeedBytesPerSecond = null,
                    Peers = null,
                    UpdatedAt = DateTime.UtcNow
                };
            }
            else
            {
                // OutputDirectory is replaced by the directory the engine reports. CompletedBytes
                // falls back to the last completed count when the total is unknown.
                stored.Job = stored.Job with
                {
                    Status = BtDownloadStatus.Completed,
                    Stage = "Completed",
                    Percentage = 100,
                    CompletedBytes = stored.Job.TotalBytes ?? stored.Job.CompletedBytes,
                    OutputDirectory = result!.Directory,
                    Files = result.Files.ToArray(),
                    SpeedBytesPerSecond = null,
                    Peers = null,
                    Error = null,
                    UpdatedAt = DateTime.UtcNow,
                    CompletedAt = DateTime.UtcNow
                };
            }

            // stored.Job already holds the terminal state here. On an I/O failure it is
            // overwritten in memory with Failed, while the disk still says Running.
            try { await CommitJobAsync(stored, stored.Job); }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                // Do not claim persisted terminal success. The still-Running cold record is
                // recovered under the normal startup predicate.
                MarkPersistenceFailure(stored);
            }
        }
        finally
        {
            // The admission entry is removed before Completion is signaled, and the gate is
            // released last. Waiters therefore find the slot free and the terminal record already
            // published.
            _active.Remove(stored.Job.Id); active.Cancellation.Dispose();
            active.Completion.TrySetResult();
            _gate.Release();
        }
    }

    private void ThrowIfStopping()
    {
        if (_stopping || (isShuttingDown?.Invoke() ?? false))
            throw new InvalidOperationException("BitTorrent downloads cannot be queued while the application is shutting down.");
    }

    private StoredJob GetRequired(string id)
    {
        if (!_jobs.TryGetValue(id, out var stored)) throw new KeyNotFoundException("The BitTorrent download does not exist.");
        return stored;
    }

    /// <summary>
    /// Only the serialized copy uses AppData-relative paths; the in-memory object keeps absolute
    /// paths.
    /// </summary>
    private Task SaveAsync(StoredJob stored) => WriteAtomicAsync(
        RecordPath(stored.Job.Id), JsonSerializer.SerializeToUtf8Bytes(PersistAppDataPaths(stored), JsonOptions));

    // Keep the cold record aligned with the hot object until its mandatory save has
    // finished. A caller-owned cancellation cannot strand a terminal in-memory update.
    private async Task CommitJobAsync(StoredJob stored, BtDownloadJob next)
    {
        // If the save throws, stored.Job keeps its previous value, so memory and disk still agree.
        await SaveAsync(stored with { Job = next });
        stored.Job = next;
    }

    /// <summary>
    /// Changes only the in-memory job and attempts no save.
    /// </summary>
    private static void MarkPersistenceFailure(StoredJob stored)
        => stored.Job = stored.Job with
        {
            Status = BtDownloadStatus.Failed,
            Stage = "Failed",
            SpeedBytesPerSecond = null,
            Peers = null,
            Error = "The BitTorrent download record could not be saved. Check available disk space and AppData permissions before retrying.",
            UpdatedAt = DateTime.UtcNow
        };

    /// <summary>
    /// Valid only after InitializeAsync has set _directory.
    /// </summary>
    private string RecordPath(string id) => Path.Combine(_directory, id + ".json");

    /// <summary>
    /// Paths inside AppData are stored relative and flagged, and the file flags align by index with
    /// Files. For example, with root C:\App, the directory C:\App\bt\x is stored as bt\x with its
    /// flag set, while D:\dl stays absolute.
    /// </summary>
    private StoredJob PersistAppDataPaths(StoredJob stored)
    {
        if (appDataDirectory is null) return stored;
        var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(appDataDirectory()));
        var directoryRelative = IsWithin(root, stored.Job.OutputDirectory);
        var fileRelative = stored.Job.Files.Select(path => IsWithin(root, path)).ToArray();
        return stored with
        {
            OutputDirectoryIsAppDataRelative = directoryRelative,
            FilePathsAreAppDataRelative = fileRelative,
            Job = stored.Job with
            {
                OutputDirectory = directoryRelative
                    ? Path.GetRelativePath(root, stored.Job.OutputDirectory)
                    : stored.Job.OutputDirectory,
                Files = stored.Job.Files.Select((path, index) => fileRelative[index] ? Path.GetRelativePath(root, path) : path).ToArray()
            }
        };
    }

    /// <summary>
    /// Returns the record unchanged when nothing is flagged. Flagged entries resolve against the
    /// current AppData root, and a relative path is rejected when it is absolute or escapes the
    /// root, such as ..\..\x. The flags are cleared so in-memory paths are always absolute.
    /// </summary>
    private StoredJob RestoreAppDataPaths(StoredJob stored)
    {
        if (!stored.OutputDirectoryIsAppDataRelative &&
            (stored.FilePathsAreAppDataRelative is null || !stored.FilePathsAreAppDataRelative.Any(x => x)))
            return stored;
        if (appDataDirectory is null)
            throw new InvalidOperationException("AppData is required to restore this BitTorrent download.");
        var root = Path.GetFullPath(appDataDirectory());
        // A persisted AppData-relative path is already normalized by the save-side
        // relativization above. Join it directly: re-normalizing through URI syntax
        // would reinterpret literal percent sequences such as a "%20" directory name.
        string Resolve(string relative)
        {
            if (Path.IsPathFullyQualified(relative))
                throw new InvalidDataException("A relative BitTorrent download path is invalid.");
            var path = Path.GetFullPath(Path.Combine(root, relative));
            if (!IsWithin(root, path))
                throw new InvalidDataException("A relative BitTorrent download path is outside AppData.");
            return path;
        }
        return stored with
        {
            Job = stored.Job with
            {
                OutputDirectory = stored.OutputDirectoryIsAppDataRelative ? Resolve(stored.Job.OutputDirectory) : stored.Job.OutputDirectory,
                Files = stored.Job.Files.Select((path, index) =>
                    stored.FilePathsAreAppDataRelative?.ElementAtOrDefault(index) == true ? Resolve(path) : path).ToArray()
            },
            OutputDirectoryIsAppDataRelative = false,
            FilePathsAreAppDataRelative = null
        };
    }

    /// <summary>
    /// Lexical only; links are not resolved. A path equal to the root counts as within it.
    /// Appending a separator to the prefix keeps /a/bc from matching root /a/b. Case is ignored on
    /// Windows and macOS.
    /// </summary>
    private static bool IsWithin(string root, string path)
    {
        var comparison = PathComparison;
        root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
        path = Path.GetFullPath(path);
        var prefix = Path.EndsInDirectorySeparator(root) ? root : root + Path.DirectorySeparatorChar;
        return path.Equals(root, comparison) || path.StartsWith(prefix, comparison);
    }

    /// <summary>
    /// Rejects any path that resolves outside the metadata folder, for example metadata/../x.json.
    /// Case is ignored only on Windows here.
    /// </summary>
    private string ResolveMetadata(string relative)
    {
        var path = Path.GetFullPath(Path.Combine(_directory, relative));
        var prefix = Path.Combine(_directory, "metadata") + Path.DirectorySeparatorChar;
        if (!path.StartsWith(prefix, OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal))
            throw new InvalidDataException("The cached BitTorrent metadata path is invalid.");
        return path;
    }

    /// <summary>
    /// Writes to a unique temporary file beside the target, using CreateNew, write-through and
    /// owner-only mode on Unix, and flushes it to disk. It then replaces the target in one move.
    /// The finally block removes the temporary file if the move did not happen.
    /// </summary>
    private static async Task WriteAtomicAsync(string path, byte[] bytes)
    {
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            var options = new FileStreamOptions { Mode = FileMode.CreateNew, Access = FileAccess.Write,
                Share = FileShare.None, Options = FileOptions.WriteThrough | FileOptions.Asynchronous };
            if (!OperatingSystem.IsWindows()) options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
            await using (var stream = new FileStream(temporary, options))
            {
                await stream.WriteAsync(bytes);
                await stream.FlushAsync();
                // Flush(true) also flushes operating-system buffers to the disk.
                stream.Flush(true);
            }

            File.Move(temporary, path, true);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }

    /// <summary>
    /// Whitespace-only values become null. The metadata array is copied, and a request with
    /// anything other than exactly one source throws; for example, a magnet link plus a URL throws.
    /// The 4 MiB cap is 4,194,304 bytes. C:\dl\ becomes C:\dl. The idempotency key is not trimmed.
    /// </summary>
    private static BtDownloadRequest Validate(BtDownloadRequest request)
    {
        var magnet = string.IsNullOrWhiteSpace(request.MagnetUri) ? null : request.MagnetUri.Trim();
        var torrent = string.IsNullOrWhiteSpace(request.TorrentUrl) ? null : request.TorrentUrl.Trim();
        byte[]? metadata = request.Metadata is { Length: > 0 } ? [..request.Metadata] : null;
        if ((magnet is not null ? 1 : 0) + (torrent is not null ? 1 : 0) + (metadata is not null ? 1 : 0) != 1)
            throw new ArgumentException("Provide exactly one magnet link, torrent URL or torrent file.");
        if (magnet is not null && (!Uri.TryCreate(magnet, UriKind.Absolute, out var uri) || uri.Scheme != "magnet"))
            throw new ArgumentException("Provide a valid magnet link.");
        if (torrent is not null && (!Uri.TryCreate(torrent, UriKind.Absolute, out var torrentUri) ||
            torrentUri.Scheme is not ("http" or "https") || !string.IsNullOrEmpty(torrentUri.UserInfo)))
            throw new ArgumentException("Provide an HTTP or HTTPS torrent URL without embedded credentials.");
        if (metadata is { Length: > 4 * 1024 * 1024 }) throw new ArgumentException("Torrent files must not exceed 4 MiB.");
        if (string.IsNullOrWhiteSpace(request.OutputDirectory) || !Path.IsPathFullyQualified(request.OutputDirectory))
            throw new ArgumentException("Choose an absolute output directory.");
        if (request.Timeout <= TimeSpan.Zero)
            throw new ArgumentException("The download timeout must be positive.");
        return request with
        {
            MagnetUri = magnet,
            TorrentUrl = torrent,
            Metadata = metadata,
            Name = string.IsNullOrWhiteSpace(request.Name) ? null : request.Name.Trim(),
            OutputDirectory = Path.TrimEndingDirectorySeparator(Path.GetFullPath(request.OutputDirectory)),
            IdempotencyKey = string.IsNullOrWhiteSpace(request.IdempotencyKey) ? null : request.IdempotencyKey
        };
    }

    /// <summary>
    /// Torrent bytes are hashed as they are. Otherwise the "magnet:" or "url:" prefix keeps a
    /// magnet link and a URL with the same text apart. The result is uppercase hex SHA-256.
    /// </summary>
    private static string HashPayload(BtDownloadRequest request)
    {
        var value = request.Metadata ?? Encoding.UTF8.GetBytes(request.MagnetUri is not null
            ? "magnet:" + request.MagnetUri : "url:" + request.TorrentUrl);
        return Convert.ToHexString(SHA256.HashData(value));
    }

    /// <summary>
    /// Compares the strings as given, without normalizing them.
    /// </summary>
    private static bool SamePath(string left, string right) => string.Equals(left, right, PathComparison);

    private static StringComparison PathComparison =>
        OperatingSystem.IsWindows() || OperatingSystem.IsMacOS()
            ? StringComparison.OrdinalIgnoreCase
            : StringComparison.Ordinal;

    /// <summary>
    /// True when the two directories are equal or one contains the other.
    /// </summary>
    private static bool DirectoriesOverlap(string left, string right)
        => IsWithin(left, right) || IsWithin(right, left);

    /// <summary>
    /// Walks the path from its root and replaces each existing directory with its final link
    /// target. Two paths reaching the same folder through a link therefore compare equal, while
    /// segments that do not exist stay literal.
    /// </summary>
    private static string CanonicalDirectory(string path)
    {
        var full = Path.GetFullPath(path);
        var root = Path.GetPathRoot(full)!;
        var current = root;
        foreach (var segment in full[root.Length..].Split(Path.DirectorySeparatorChar,
                     StringSplitOptions.RemoveEmptyEntries))
        {
            current = Path.Combine(current, segment);
            if (Directory.Exists(current))
                current = new DirectoryInfo(current).ResolveLinkTarget(true)?.FullName ?? current;
        }

        return Path.TrimEndingDirectorySeparator(current);
    }

    /// <summary>
    /// Copies the Files array, so callers cannot change the array held by the in-memory record.
    /// </summary>
    private static BtDownloadJob Snapshot(BtDownloadJob job) => job with { Files = [..job.Files] };

    /// <summary>
    /// Only a TorrentFileException message and a LocalStorageException code pass through;
    /// everything else gets a fixed text. Arms are tried in order, so a TaskCanceledException takes
    /// the interrupted arm and a FileNotFoundException the IOException arm.
    /// </summary>
    private static string SafeError(Exception exception) => exception switch
    {
        Downloader.Models.TorrentFileException ex => ex.Message,
        LocalStorageException ex => ex.Code,
        TimeoutException => "The BitTorrent download timed out. Retry to continue from the existing files.",
        // User stop/shutdown is handled by the checked branch before this mapper and
        // therefore remains recoverable.
        OperationCanceledException => "The BitTorrent transfer was interrupted. Retry to continue from the existing files.",
        UnauthorizedAccessException => "Access to the BitTorrent download directory was denied.",
        IOException => "The BitTorrent transfer failed while accessing files or the network.",
        ArgumentException or InvalidDataException => "The torrent metadata or download request is invalid.",
        _ => "The BitTorrent transfer failed. Check the torrent and the selected BT proxy, then retry."
    };

    private static void RestrictDirectory(string path)
    {
        if (!OperatingSystem.IsWindows())
            File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
    }

    /// <summary>
    /// Precedence is the stored context, then the run id, then the download task id, then the
    /// workflow source id, and finally the job id. For example, with no stored context and
    /// WorkflowRunId 42, this gives ("workflow", "42").
    /// </summary>
    private static StorageWriteContext WriteContext(StoredJob stored) => stored.WriteContext ?? (
        stored.Job.WorkflowRunId is { } run ? new("workflow",
                run.ToString(System.Globalization.CultureInfo.InvariantCulture)) :
        stored.Job.DownloadTaskId is { } task ? new("downloadTask",
                task.ToString(System.Globalization.CultureInfo.InvariantCulture)) :
        stored.Job.SourceKind == "workflow" && stored.Job.SourceId is { } source ?
        new("artifactOperation", source) :
        new("independentDownload", stored.Job.Id));

    /// <summary>
    /// Completion runs continuations asynchronously. Waiters therefore do not resume inline inside
    /// RunAsync's finally block, which still holds the gate when it signals.
    /// </summary>
    private sealed class ActiveTransfer(CancellationTokenSource cancellation)
    {
        public CancellationTokenSource Cancellation { get; } = cancellation;

        public TaskCompletionSource Completion { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
    }

    /// <summary>
    /// The persisted record. Job is the only settable property. The two AppData flags are only ever
    /// set in the serialized form and are cleared on restore.
    /// </summary>
    private sealed record StoredJob
    {
        public StorageWriteContext? WriteContext { get; init; }
        public required BtDownloadJob Job { get; set; }
        public string? IdempotencyKey { get; init; }
        public required string PayloadHash { get; init; }
        public string? MagnetUri { get; init; }
        public string? TorrentUrl { get; init; }
        public string? MetadataFile { get; init; }
        public TimeSpan Timeout { get; init; }
        public bool OutputDirectoryIsAppDataRelative { get; init; }
        public bool[]? FilePathsAreAppDataRelative { get; init; }
    }
}
