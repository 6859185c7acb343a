/*
 * Keeps a durable queue of HTTP downloads. Each job is a JSON record in a store directory;
 * InitializeAsync loads these records, and every state change rewrites the job's record
 * atomically. One async gate guards the in-memory job and active-transfer dictionaries, and public
 * methods call InitializeAsync before taking it. A background pump looks at queued jobs every 200
 * ms and hands them to RunAsync, up to a clamped concurrency limit and skipping jobs whose outputs
 * overlap a running one. A transfer downloads into a per-job staging folder and records the file's
 * length and SHA-256. It then copies the file beside the target and renames it into place, so a
 * later run can reuse a verified staged or published file instead of downloading again.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using Galtevel.Abstractions.Components.FileSystem;
using Galtevel.Modules.Downloader.Abstractions;
using Galtevel.Modules.HttpDownloads.Abstractions;
using Galtevel.Modules.HttpDownloads.Models;

namespace Galtevel.Modules.HttpDownloads.Components;

/// <summary>
/// The delegate parameters are read when they are used, not when the manager is built.
/// storeDirectory is read once, at initialization. concurrencyLimit is read on every pump pass.
/// appDataDirectory is read on every save and on every record restore.
/// </summary>
public sealed class HttpDownloadManager(IHttpDownloader downloader, Func<string> storeDirectory,
    Func<int>? concurrencyLimit = null, Func<string>? appDataDirectory = null,
    Func<HttpDownloadJob, CancellationToken, Task<bool>>? canResumeOnStartup = null,
    IStorageWriteGuard? storageWrites = null, IFileIoObservationProvider? fileIo = null) :
    IHttpDownloadManager, IAsyncDisposable
{
    /// <summary>
    /// The same options are used to write records and to read them back in InitializeAsync.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() {WriteIndented = true};
    private readonly IHttpDownloader _downloader = downloader;
    private readonly Func<string> _storeDirectory = storeDirectory;
    private readonly Func<int>? _concurrencyLimit = concurrencyLimit;
    private readonly Func<string>? _appDataDirectory = appDataDirectory;
    private readonly Func<HttpDownloadJob, CancellationToken, Task<bool>>? _canResumeOnStartup = canResumeOnStartup;
    private readonly IStorageWriteGuard? _storageWrites = storageWrites;
    private readonly IFileIoObservationProvider? _fileIo = fileIo;
    /// <summary>
    /// A single async lock. It serializes every read and change of _jobs, _active and the mutable
    /// StoredJob fields. It is also held while records are written, so record writes never overlap.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Keyed by job id, which is a 32-character hex GUID in "N" format and is also the record's
    /// file name.
    /// </summary>
    private readonly Dictionary<string, StoredJob> _jobs = new(StringComparer.Ordinal);
    /// <summary>
    /// Holds the jobs that have a RunAsync in progress. The pump adds entries, and RunAsync removes
    /// them in its finally block under the gate.
    /// </summary>
    private readonly Dictionary<string, ActiveTransfer> _active = new(StringComparer.Ordinal);
    /// <summary>
    /// ShutdownAsync cancels this token. Every transfer token is linked to it, and the pump's waits
    /// observe it.
    /// </summary>
    private readonly CancellationTokenSource _shutdown = new();
    /// <summary>
    /// Set by InitializeAsync. RecordPath and StagingDirectory are only meaningful after
    /// initialization has run.
    /// </summary>
    private string _directory = null!;
    private Task? _pump;
    private bool _initialized;
    /// <summary>
    /// Set under the gate by ShutdownAsync. After that, initialization throws and new queueing is
    /// refused.
    /// </summary>
    private bool _stopping;

    /// <summary>
    /// This method is idempotent. Callers that arrive while loading is in progress wait on the gate
    /// and then return at once.
    /// </summary>
    public async Task InitializeAsync(CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct);
        try
        {
            if (_initialized)
                return;
            // After shutdown, initialization fails instead of starting a new pump.
            ObjectDisposedException.ThrowIf(_stopping, this);
            _directory = Path.GetFullPath(_storeDirectory());
            Directory.CreateDirectory(_directory);
            // On non-Windows systems, only the owner can read, write or enter the store directory.
            RestrictDirectory(_directory);
            var loaded = new List<StoredJob>();
            foreach (var file in Directory.EnumerateFiles(_directory, "*.json"))
            {
                var text = await File.ReadAllTextAsync(file, ct);
                var stored = JsonSerializer.Deserialize<StoredJob>(text, JsonOptions) ??
                             throw new InvalidDataException("An HTTP download record could not be read.");
                // The file name must equal the job id, and the id must be a 32-hex-digit "N" GUID.
                // This ties each record file to exactly one job and keeps ids usable in path
                // construction.
                if (!Guid.TryParseExact(stored.Job.Id, "N", out _) ||
                    Path.GetFileNameWithoutExtension(file) != stored.Job.Id)
                    throw new InvalidDataException("An HTTP download record has an invalid identity.");
                // AppData-relative paths are turned back into absolute paths before validation,
                // because ValidateStored requires the file paths to be absolute.
                stored = RestoreAppDataPaths(stored);
                ValidateStored(stored);
                // These jobs were in flight when the previous process ended.
                if (stored.Job.Status is HttpDownloadStatus.Queued or HttpDownloadStatus.Running
                    or HttpDownloadStatus.Stopping)
                {
                    // A Stopping job always becomes Stopped. Without a callback, a job linked to a
                    // workflow (it has a WorkflowRunId or SourceKind "workflow") becomes Stopped
                    // and any other job is requeued. With a callback, the callback decides, and it
                    // receives a copy of the job.
                    var queue = stored.Job.Status != HttpDownloadStatus.Stopping && (_canResumeOnStartup == null
                        ? stored.Job.WorkflowRunId == null && stored.Job.SourceKind != "workflow"
                        : await _canResumeOnStartup(Snapshot(stored.Job), ct));
                    stored.Job = stored.Job with
                    {
                        Status = queue ? HttpDownloadStatus.Queued : HttpDownloadStatus.Stopped,
                        Stage = queue ? "Queued" : "Stopped",
                        SpeedBytesPerSecond = null,
                        UpdatedAt = DateTime.UtcNow
                    };
                    // The record is saved immediately, so the file on disk agrees with the state
                    // kept in memory.
                    await SaveAsync(stored);
                }

                loaded.Add(stored);
            }

            // Jobs are added only after every record has loaded and passed validation. A bad
            // record throws before _jobs changes, and _initialized stays false, so the next call
            // retries the whole load.
            foreach (var stored in loaded)
                _jobs.Add(stored.Job.Id, stored);
            _initialized = true;
            // The pump waits on the gate, so its first pass runs only after this method releases
            // it.
            _pump = Task.Run(PumpAsync);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<IReadOnlyList<HttpDownloadJob>> ListAsync(CancellationToken ct = default)
    {
        await InitializeAsync(ct);
        return await ReadSnapshotAsync(ct);
    }

    /// <summary>
    /// This method does not initialize. Before InitializeAsync it returns an empty list. Results
    /// are copies sorted newest first.
    /// </summary>
    public async Task<IReadOnlyList<HttpDownloadJob>> ReadSnapshotAsync(CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct);
        try
        {
            return _jobs.Values.Select(static x => x.Job).Select(Snapshot)
                .OrderByDescending(static x => x.CreatedAt).ToArray();
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Returns three kinds of job: queued, running or stopping jobs; jobs whose DownloadTaskId is
    /// in activeParents; and jobs whose id is in observedIds. Files is replaced by an empty array,
    /// so this method never reports file lists. Like ReadSnapshotAsync, it does not initialize.
    /// </summary>
    public async Task<IReadOnlyList<HttpDownloadJob>> ReadActiveStatusAsync(
        IReadOnlySet<int> activeParents, CancellationToken ct, IReadOnlySet<string>? observedIds = null)
    {
        await _gate.WaitAsync(ct);
        try
        {
            return _jobs.Values.Select(static x => x.Job)
                .Where(j => j.Status is HttpDownloadStatus.Queued or HttpDownloadStatus.Running or HttpDownloadStatus.Stopping ||
                            (j.DownloadTaskId is { } parentId && activeParents.Contains(parentId)) ||
                            (observedIds != null && observedIds.Contains(j.Id)))
                .Select(static j => j with {Files = Array.Empty<string>()}).ToArray();
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<HttpDownloadJob?> GetAsync(string id, CancellationToken ct = default)
    {
        await InitializeAsync(ct);
        await _gate.WaitAsync(ct);
        try
        {
            return _jobs.TryGetValue(id, out var stored)
                ? Snapshot(stored.Job)
                : null;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Keys are compared ordinally. EnsureQueuedAsync reuses an existing job for a known key, so at
    /// most one job carries each key.
    /// </summary>
    public async Task<HttpDownloadJob?> FindByIdempotencyKeyAsync(string key, CancellationToken ct = default)
    {
        await InitializeAsync(ct);
        await _gate.WaitAsync(ct);
        try
        {
            var job = _jobs.Values.FirstOrDefault(x => x.IdempotencyKey == key);
            return job is null ? null : Snapshot(job.Job);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Validation and hashing run before the gate is taken. The hash therefore covers the
    /// normalized URL, for example one with its fragment removed.
    /// </summary>
    public async Task<HttpDownloadJob> EnsureQueuedAsync(HttpDownloadRequest request, CancellationToken ct = default)
    {
        request = Validate(request);
        var payloadHash = HashPayload(request);
        await InitializeAsync(ct);
        await _gate.WaitAsync(ct);
        try
        {
            ThrowIfStopping();
            if (request.IdempotencyKey != null)
            {
                var match = _jobs.Values.FirstOrDefault(x => x.IdempotencyKey == request.IdempotencyKey);
                if (match != null)
                {
                    // A job is reused only if the payload hash matches (URL, file name, client
                    // name), the output directory matches under platform path rules, and every
                    // ownership field matches. Any difference throws, so one key can never refer
                    // to two different downloads.
                    if (match.PayloadHash != payloadHash ||
                        !SamePath(match.Job.OutputDirectory, request.OutputDirectory) ||
                        match.Job.SourceKind != request.SourceKind || match.Job.SourceId != request.SourceId ||
                        match.Job.WorkflowRunId != request.WorkflowRunId ||
                        match.Job.WorkflowDefinitionId != request.WorkflowDefinitionId ||
                        match.Job.DownloadTaskId != request.DownloadTaskId ||
                        match.Job.DownloadResultId != request.DownloadResultId)
                        throw new InvalidOperationException(
                            "The HTTP request key is already used for different content, ownership or a different output directory.");
                    // For a finished job, only the tuning settings and write context are
                    // refreshed, and its status is left unchanged. A queued or running match is
                    // returned as it is, keeping its old settings. Requeueing is left to
                    // ResumeAsync or RecheckAsync.
                    if (match.Job.Status is HttpDownloadStatus.Stopped or HttpDownloadStatus.Failed
                        or HttpDownloadStatus.Completed)
                    {
                        var updated = match with
                        {
                            WriteContext = request.WriteContext ?? match.WriteContext,
                            Timeout = request.Timeout,
                            ParallelConnections = request.ParallelConnections,
                            MaxRetries = request.MaxRetries,
                            MaximumBytesPerSecond = request.MaximumBytesPerSecond,
                            Job = match.Job with {UpdatedAt = DateTime.UtcNow}
                        };
                        await SaveAsync(updated);
                        _jobs[match.Job.Id] = match = updated;
                    }

                    return Snapshot(match.Job);
                }
            }

            // The "N" format matches the identity check that InitializeAsync applies when it loads
            // records.
            var id = Guid.NewGuid().ToString("N");
            var now = DateTime.UtcNow;
            var job = new HttpDownloadJob
            {
                Id = id,
                Name = request.Name ?? request.FileName ?? SuggestedFileName(request.Url),
                Status = HttpDownloadStatus.Queued,
                OutputDirectory = request.OutputDirectory,
                CreatedAt = now,
                UpdatedAt = now,
                SourceKind = request.SourceKind,
                SourceId = request.SourceId,
                WorkflowRunId = request.WorkflowRunId,
                WorkflowDefinitionId = request.WorkflowDefinitionId,
                DownloadTaskId = request.DownloadTaskId,
                DownloadResultId = request.DownloadResultId,
                IsLinked = request.IdempotencyKey != null || request.SourceKind != "manual" ||
                           request.SourceId != null || request.WorkflowRunId != null ||
                           request.WorkflowDefinitionId != null || request.DownloadTaskId != null ||
                           request.DownloadResultId != null
            };
            var stored = new StoredJob
            {
                Job = job,
                WriteContext = request.WriteContext ?? StorageWriteScope.Current,
                IdempotencyKey = request.IdempotencyKey,
                PayloadHash = payloadHash,
                Url = request.Url,
                RequestedFileName = request.FileName,
                HttpClientName = request.HttpClientName,
                ParallelConnections = request.ParallelConnections,
                MaxRetries = request.MaxRetries,
                MaximumBytesPerSecond = request.MaximumBytesPerSecond,
                Timeout = request.Timeout
            };
            // The record is saved before the job is added to memory. A failed write therefore
            // leaves no trace of the job.
            await SaveAsync(stored);
            _jobs.Add(id, stored);
            return Snapshot(job);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// An active job is marked Stopping and its token is cancelled; RunAsync then records Stopped.
    /// A queued job becomes Stopped directly. Any other status is left unchanged and returned as it
    /// is.
    /// </summary>
    public async Task<HttpDownloadJob> StopAsync(string id, CancellationToken ct = default)
    {
        await InitializeAsync(ct);
        Task? drained = null;
        await _gate.WaitAsync(ct);
        try
        {
            var stored = GetRequired(id);
            if (_active.TryGetValue(id, out var active))
            {
                await CommitJobAsync(stored, stored.Job with
                {
                    Status = HttpDownloadStatus.Stopping, Stage = "Stopping", UpdatedAt = DateTime.UtcNow
                });
                active.Cancellation.Cancel();
                drained = active.Completion.Task;
            }
            else if (stored.Job.Status == HttpDownloadStatus.Queued)
            {
                await CommitJobAsync(stored, stored.Job with
                {
                    Status = HttpDownloadStatus.Stopped, Stage = "Stopped", UpdatedAt = DateTime.UtcNow
                });
            }
        }
        finally
        {
            _gate.Release();
        }

        // The wait happens after the gate is released. RunAsync must take the gate to finish, so
        // waiting while holding it would deadlock. ct cancels only this wait; it does not cancel
        // the stop.
        if (drained != null)
            await drained.WaitAsync(ct);
        return await GetAsync(id, ct) ?? throw new KeyNotFoundException("The HTTP download does not exist.");
    }

    public Task<HttpDownloadJob> ResumeAsync(string id, CancellationToken ct = default)
        => QueueAgainAsync(id, false, ct);

    public Task<HttpDownloadJob> RecheckAsync(string id, CancellationToken ct = default)
        => QueueAgainAsync(id, true, ct);

    /// <summary>
    /// Only Stopped and Failed jobs are requeued, plus Completed jobs when recheck is true. Resume
    /// keeps Files and Percentage, while recheck clears both. A job that is already queued or
    /// running is returned unchanged.
    /// </summary>
    private async Task<HttpDownloadJob> QueueAgainAsync(string id, bool recheck, CancellationToken ct)
    {
        await InitializeAsync(ct);
        await _gate.WaitAsync(ct);
        try
        {
            ThrowIfStopping();
            var stored = GetRequired(id);
            if (stored.Job.Status == HttpDownloadStatus.Stopping)
                throw new InvalidOperationException("Wait for the HTTP download to stop before continuing it.");
            if (stored.Job.Status is HttpDownloadStatus.Stopped or HttpDownloadStatus.Failed ||
                (recheck && stored.Job.Status == HttpDownloadStatus.Completed))
                await CommitJobAsync(stored, stored.Job with
                {
                    Status = HttpDownloadStatus.Queued, Stage = "Queued", Error = null,
                    SpeedBytesPerSecond = null, UpdatedAt = DateTime.UtcNow, CompletedAt = null,
                    Files = recheck ? Array.Empty<string>() : stored.Job.Files,
                    Percentage = recheck ? null : stored.Job.Percentage
                });
            return Snapshot(stored.Job);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// The record file is removed first, then the in-memory entry, then the staging folder. Files
    /// already published to the output directory are left in place.
    /// </summary>
    public async Task DeleteAsync(string id, CancellationToken ct = default)
    {
        await InitializeAsync(ct);
        await _gate.WaitAsync(ct);
        try
        {
            var stored = GetRequired(id);
            if (!stored.Job.CanDelete || stored.IdempotencyKey != null)
                throw new InvalidOperationException(
                    "Only finished or stopped unlinked HTTP downloads can be removed.");
            File.Delete(RecordPath(id));
            _jobs.Remove(id);
            var staging = StagingDirectory(stored);
            if (Directory.Exists(staging))
                Directory.Delete(staging, true);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Polls every 200 ms. The first poll always reports progress, because updatedAt starts as
    /// null; after that, progress is reported only when UpdatedAt changes. Queued and running
    /// states keep the loop waiting.
    /// </summary>
    public async Task<HttpDownloadJob> WaitForCompletionAsync(string id,
        Func<HttpDownloadJob, Task>? progress = null, bool stopOnCancellation = false,
        CancellationToken ct = default)
    {
        DateTime? updatedAt = null;
        try
        {
            while (true)
            {
                ct.ThrowIfCancellationRequested();
                var job = await GetAsync(id, ct) ??
                          throw new KeyNotFoundException("The HTTP download does not exist.");
                if (progress != null && updatedAt != job.UpdatedAt)
                {
                    await progress(job);
                    updatedAt = job.UpdatedAt;
                }

                if (job.Status == HttpDownloadStatus.Completed)
                    return job;
                if (job.Status is HttpDownloadStatus.Stopped or HttpDownloadStatus.Failed)
                    throw new HttpDownloadJobException(job);
                await Task.Delay(200, ct);
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            if (stopOnCancellation)
                await StopAsync(id, CancellationToken.None);
            throw;
        }
    }

    public async Task ShutdownAsync(CancellationToken ct = default)
    {
        // The gate is taken without ct, so shutdown always gets to mark the manager as stopping.
        await _gate.WaitAsync();
        Task[] active;
        Task? pump;
        try
        {
            _stopping = true;
            _shutdown.Cancel();
            // The pump checks _stopping under the gate before it starts anything, so this list
            // cannot grow after this point.
            active = _active.Values.Select(static x => x.Completion.Task).ToArray();
            pump = _pump;
        }
        finally
        {
            _gate.Release();
        }

        using var drain = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // Both waits share one 30-second budget, which is also bounded by ct. When the budget runs
        // out, the wait throws a cancellation exception.
        drain.CancelAfter(TimeSpan.FromSeconds(30));
        try
        {
            if (pump != null)
                await pump.WaitAsync(drain.Token);
        }
        finally
        {
            // Running this in finally means the transfers are still awaited when the pump wait
            // throws. If the budget is already spent, this wait also throws immediately.
            await Task.WhenAll(active).WaitAsync(drain.Token);
        }
    }

    public async ValueTask DisposeAsync() => await ShutdownAsync();

    /// <summary>
    /// Each pass reads the limit, which defaults to 2 and is clamped to 1–64. For example, a
    /// delegate returning 0 gives 1, and one returning 100 gives 64. Queued jobs are then started
    /// oldest first.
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
                    if (_stopping)
                        break;
                    var limit = Math.Clamp(_concurrencyLimit?.Invoke() ?? 2, 1, 64);
                    var queued = _jobs.Values.Where(static x => x.Job.Status == HttpDownloadStatus.Queued)
                        .OrderBy(static x => x.Job.CreatedAt).ToArray();
                    foreach (var stored in queued)
                    {
                        if (_active.Count >= limit)
                            break;
                        // A job whose output overlaps a running job is skipped for this pass. A
                        // younger, non-conflicting job may therefore start ahead of it.
                        if (_active.Keys.Any(existing =>
                                OutputsConflict(stored, _jobs[existing])))
                            continue;
                        try
                        {
                            // The Running status is saved before the transfer starts. If the save
                            // fails, the job is marked Failed in memory only and is never started.
                            await CommitJobAsync(stored, stored.Job with
                            {
                                Status = HttpDownloadStatus.Running, Stage = "Starting",
                                UpdatedAt = DateTime.UtcNow
                            });
                        }
                        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                        {
                            MarkPersistenceFailure(stored);
                            continue;
                        }

                        // StopAsync cancels this one transfer, while shutdown cancels every
                        // transfer through the linked token.
                        var active = new ActiveTransfer(CancellationTokenSource.CreateLinkedTokenSource(
                            _shutdown.Token));
                        _active.Add(stored.Job.Id, active);
                        // Not awaited. RunAsync catches transfer exceptions itself and always
                        // completes Completion in its finally block.
                        _ = Task.Run(() => RunAsync(stored, active));
                    }
                }
                finally
                {
                    _gate.Release();
                }

                await Task.Delay(200, _shutdown.Token);
            }
        }
        catch (OperationCanceledException) when (_shutdown.IsCancellationRequested)
        {
        }
    }

    /// <summary>
    /// A path leads to Completed. With no path, a job marked Stopping becomes Stopped, a shutdown
    /// sends the job back to Queued, and anything else becomes Failed with a mapped message.
    /// Because a shutdown requeues, InitializeAsync treats that job as in flight again on the next
    /// start.
    /// </summary>
    private async Task RunAsync(StoredJob stored, ActiveTransfer active)
    {
        string? path = null;
        Exception? error = null;
        try
        {
            var observations = WriteContext(stored);
            using var observationScope = FileIoObservationScope.Enter(_fileIo, observations);
            // If an earlier run already renamed a verified file into place, the job completes from
            // that file without downloading.
            path = await ReusePublishedAsync(stored, active.Cancellation.Token);
            if (path == null)
            {
                // The storage guard receives both the output directory and the staging folder,
                // because the transfer writes to both.
                path = _storageWrites == null
                    ? await TransferAsync(stored, active.Cancellation.Token)
                    : await _storageWrites.RunAsync([stored.Job.OutputDirectory, StagingDirectory(stored)],
                        observations, token => TransferAsync(stored, token),
                        active.Cancellation.Token);
            }
        }
        catch (Exception ex)
        {
            error = ex;
        }

        // No token is passed here, so the final state is recorded even after cancellation.
        await _gate.WaitAsync();
        try
        {
            // Status is read under the gate, because StopAsync sets Stopping under the same gate.
            var stopping = stored.Job.Status == HttpDownloadStatus.Stopping;
            var now = DateTime.UtcNow;
            var updated = path != null
                ? stored.Job with
                {
                    Status = HttpDownloadStatus.Completed, Stage = "Completed", Percentage = 100,
                    Files = [path], Error = null, SpeedBytesPerSecond = null, UpdatedAt = now, CompletedAt = now
                }
                : stopping || _shutdown.IsCancellationRequested
                    ? stored.Job with
                    {
                        Status = stopping ? HttpDownloadStatus.Stopped : HttpDownloadStatus.Queued,
                        Stage = stopping ? "Stopped" : "Queued", SpeedBytesPerSecond = null, UpdatedAt = now
                    }
                    : stored.Job with
                    {
                        Status = HttpDownloadStatus.Failed, Stage = "Failed", Error = SafeError(error),
                        SpeedBytesPerSecond = null, UpdatedAt = now
                    };
            try
            {
                await CommitJobAsync(stored, updated);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // If this save fails, memory shows Failed while the file on disk keeps its earlier
                // status, such as Running. The next initialization treats such a record as in
                // flight.
                MarkPersistenceFailure(stored);
            }
        }
        finally
        {
            // The entry is removed and Completion is signalled under the gate. This releases
            // StopAsync and ShutdownAsync waiters and lets the pump start another job.
            _active.Remove(stored.Job.Id);
            active.Cancellation.Dispose();
            active.Completion.TrySetResult();
            _gate.Release();
        }
    }

    /// <summary>
    /// Updates happen only while the job is Running, so a Stopping status is never overwritten.
    /// Progress is kept in memory and reaches disk only with the next commit.
    /// </summary>
    private async Task MarkProgressAsync(StoredJob stored,
        Galtevel.Modules.Downloader.Models.HttpTransferProgress progress, CancellationToken ct)
    {
        await _gate.WaitAsync(ct);
        try
        {
            if (stored.Job.Status == HttpDownloadStatus.Running)
                stored.Job = stored.Job with
                {
                    Stage = progress.Stage,
                    Percentage = progress.Percentage is { } percentage
                        ? Math.Clamp(percentage, 0, 99)
                        : null,
                    CompletedBytes = Math.Max(0, progress.CompletedBytes),
                    TotalBytes = progress.TotalBytes,
                    SpeedBytesPerSecond = progress.SpeedBytesPerSecond,
                    UpdatedAt = DateTime.UtcNow
                };
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// The changed copy is saved first, and memory is updated only after the write succeeds. A
    /// failed write leaves the job unchanged. Callers must hold the gate.
    /// </summary>
    private async Task CommitJobAsync(StoredJob stored, HttpDownloadJob next)
    {
        await SaveAsync(stored with {Job = next});
        stored.Job = next;
    }

    private void ThrowIfStopping()
    {
        if (_stopping)
            throw new InvalidOperationException(
                "HTTP downloads cannot be queued while the application is shutting down.");
    }

    private StoredJob GetRequired(string id) => _jobs.TryGetValue(id, out var value)
        ? value
        : throw new KeyNotFoundException("The HTTP download does not exist.");

    private Task SaveAsync(StoredJob stored) =>
        WriteAtomicAsync(RecordPath(stored.Job.Id), JsonSerializer.SerializeToUtf8Bytes(
            PersistAppDataPaths(stored), JsonOptions));

    /// <summary>
    /// This changes memory only, because it is used exactly when saving a record has just failed.
    /// </summary>
    private static void MarkPersistenceFailure(StoredJob stored)
    {
        stored.Job = stored.Job with
        {
            Status = HttpDownloadStatus.Failed, Stage = "Failed", SpeedBytesPerSecond = null,
            Error =
                "The HTTP download record could not be saved. Check available disk space and AppData permissions before retrying.",
            UpdatedAt = DateTime.UtcNow
        };
    }

    private string RecordPath(string id) => Path.Combine(_directory, $"{id}.json");

    /// <summary>
    /// When an AppData root is configured, paths inside it are stored as relative paths with flags.
    /// For example, with root /home/u/.app, the directory /home/u/.app/dl is stored as "dl" with
    /// its flag set. A new record is returned; the in-memory paths stay absolute.
    /// </summary>
    private StoredJob PersistAppDataPaths(StoredJob stored)
    {
        if (_appDataDirectory == null)
            return stored;
        var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(_appDataDirectory()));
        bool Relative(string path) => IsWithin(root, path);
        var outputRelative = Relative(stored.Job.OutputDirectory);
        var fileRelative = stored.Job.Files.Select(Relative).ToArray();
        return stored with
        {
            OutputDirectoryIsAppDataRelative = outputRelative,
            FilePathsAreAppDataRelative = fileRelative,
            Job = stored.Job with
            {
                OutputDirectory = outputRelative
                    ? Path.GetRelativePath(root, stored.Job.OutputDirectory)
                    : stored.Job.OutputDirectory,
                Files = stored.Job.Files.Select((path, index) => fileRelative[index]
                    ? Path.GetRelativePath(root, path)
                    : path).ToArray()
            }
        };
    }

    /// <summary>
    /// Reverses PersistAppDataPaths. A record with no flags set is returned as it is. A flagged
    /// record throws if no AppData root is configured.
    /// </summary>
    private StoredJob RestoreAppDataPaths(StoredJob stored)
    {
        if (!stored.OutputDirectoryIsAppDataRelative &&
            (stored.FilePathsAreAppDataRelative == null ||
             !stored.FilePathsAreAppDataRelative.Any(static x => x)))
            return stored;
        if (_appDataDirectory == null)
            throw new InvalidOperationException("AppData is required to restore this HTTP download.");
        var root = Path.GetFullPath(_appDataDirectory());

        // Rejects absolute values and any result that leaves the root, for example "../x".
        string Resolve(string relative)
        {
            if (Path.IsPathFullyQualified(relative))
                throw new InvalidDataException("A relative HTTP download path is invalid.");
            var combined = Path.GetFullPath(Path.Combine(root, relative));
            if (!IsWithin(root, combined))
                throw new InvalidDataException("A relative HTTP download path is outside AppData.");
            return combined;
        }

        return stored with
        {
            Job = stored.Job with
            {
                OutputDirectory = stored.OutputDirectoryIsAppDataRelative
                    ? Resolve(stored.Job.OutputDirectory)
                    : stored.Job.OutputDirectory,
                Files = stored.Job.Files.Select((path, index) =>
                    stored.FilePathsAreAppDataRelative?.ElementAtOrDefault(index) == true
                        ? Resolve(path)
                        : path).ToArray()
            },
            OutputDirectoryIsAppDataRelative = false,
            FilePathsAreAppDataRelative = null
        };
    }

    /// <summary>
    /// Matching uses a separator-terminated prefix, so /data/app contains /data/app/x but not
    /// /data/application. A path equal to the root counts as inside it. Case is ignored on Windows
    /// and macOS.
    /// </summary>
    private static bool IsWithin(string root, string path)
    {
        var comparison = PathComparison;
        root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
        path = Path.GetFullPath(path);
        // Roots such as "/" or "C:\" still end in a separator after trimming, so no second
        // separator is added.
        var prefix = Path.EndsInDirectorySeparator(root)
            ? root
            : root + Path.DirectorySeparatorChar;
        return path.Equals(root, comparison) || path.StartsWith(prefix, comparison);
    }

    /// <summary>
    /// Writes a uniquely named temporary file beside the target, forces it to disk, and then
    /// replaces the target. If any step fails, the temporary file is deleted and the previous
    /// record stays intact.
    /// </summary>
    private static async Task WriteAtomicAsync(string path, byte[] bytes)
    {
        var temporary = $"{path}.{Guid.NewGuid():N}.tmp";
        try
        {
            await using (var stream = new FileStream(temporary, new FileStreamOptions
                         {
                             Mode = FileMode.CreateNew, Access = FileAccess.Write, Share = FileShare.None,
                             Options = FileOptions.WriteThrough | FileOptions.Asynchronous,
                             UnixCreateMode = OperatingSystem.IsWindows()
                                 ? null
                                 : UnixFileMode.UserRead | UnixFileMode.UserWrite
                         }))
            {
                await stream.WriteAsync(bytes);
                await stream.FlushAsync();
                // Flush(true) asks the OS to write its buffers to the device before the rename
                // makes the file visible.
                stream.Flush(true);
            }

            File.Move(temporary, path, true);
        }
        finally
        {
            if (File.Exists(temporary))
                File.Delete(temporary);
        }
    }

    private static bool SamePath(string left, string right) =>
        string.Equals(left, right, PathComparison);

    private static StringComparison PathComparison =>
        OperatingSystem.IsWindows() || OperatingSystem.IsMacOS()
            ? StringComparison.OrdinalIgnoreCase
            : StringComparison.Ordinal;

    private static bool DirectoriesOverlap(string left, string right) =>
        IsWithin(left, right) || IsWithin(right, left);

    /// <summary>
    /// Outputs in directories that don't overlap never conflict. If either job has no requested
    /// name, its final name is unknown until download, so any directory overlap counts as a
    /// conflict. Otherwise the two conflict when the full paths are equal or one job's file path
    /// contains the other's directory. For example, /d plus "a" conflicts with a job writing into
    /// /d/a/b.
    /// </summary>
    private static bool OutputsConflict(StoredJob left, StoredJob right)
    {
        var leftDirectory = CanonicalDirectory(left.Job.OutputDirectory);
        var rightDirectory = CanonicalDirectory(right.Job.OutputDirectory);
        if (!DirectoriesOverlap(leftDirectory, rightDirectory))
            return false;
        if (left.RequestedFileName == null || right.RequestedFileName == null)
            return true;
        var leftFile = Path.Combine(leftDirectory, left.RequestedFileName);
        var rightFile = Path.Combine(rightDirectory, right.RequestedFileName);
        return SamePath(leftFile, rightFile) || IsWithin(leftFile, rightDirectory) ||
               IsWithin(rightFile, leftDirectory);
    }

    /// <summary>
    /// Resolve existing symlinked path segments before comparing output directories, so mounted output
    /// locations and platform aliases cannot bypass mutual exclusion.
    /// </summary>
    private static string CanonicalDirectory(string path)
    {
        // Walks the path one segment at a time. Each existing directory is replaced by its final
        // link target, and later segments are appended to that target. Segments that don't exist
        // yet are kept as written.
        path = Path.GetFullPath(path);
        var root = Path.GetPathRoot(path)!;
        var current = root;
        foreach (var next in path[root.Length..].Split(Path.DirectorySeparatorChar,
                     StringSplitOptions.RemoveEmptyEntries))
        {
            current = Path.Combine(current, next);
            if (!Directory.Exists(current)) continue;
            var directory = new DirectoryInfo(current);
            current = directory.ResolveLinkTarget(true)?.FullName ?? current;
        }
        return Path.TrimEndingDirectorySeparator(current);
    }

    /// <summary>
    /// Copies the Files array, so callers cannot change the array held in memory.
    /// </summary>
    private static HttpDownloadJob Snapshot(HttpDownloadJob job) => job with
    {
        Files = job.Files.ToArray()
    };

    private static void RestrictDirectory(string path)
    {
        if (!OperatingSystem.IsWindows())
            File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
    }

    /// <summary>
    /// The context is chosen in this order: an explicit context, then the workflow run id, then the
    /// download task id, then a workflow SourceId, and finally the job's own id.
    /// </summary>
    private static StorageWriteContext WriteContext(StoredJob stored) => stored.WriteContext ??
        (stored.Job is {WorkflowRunId: { } workflowRunId}
            ? new("workflow", workflowRunId.ToString())
            : stored.Job is {DownloadTaskId: { } downloadTaskId}
                ? new("downloadTask", downloadTaskId.ToString())
                : stored.Job.SourceKind == "workflow" && stored.Job.SourceId is { } externalOperationId
                    ? new("artifactOperation", externalOperationId)
                    : new("independentDownload", stored.Job.Id));

    /// <summary>
    /// The staging folder is the store directory, then "staging", then the job id. Both the folder
    /// and its parent are restricted on non-Windows systems.
    /// </summary>
    private async Task<string> TransferAsync(StoredJob stored, CancellationToken ct)
    {
        var staging = StagingDirectory(stored);
        Directory.CreateDirectory(Path.GetDirectoryName(staging)!);
        RestrictDirectory(Path.GetDirectoryName(staging)!);
        Directory.CreateDirectory(staging);
        RestrictDirectory(staging);
        // When an earlier run recorded a ready file, a matching published file is reused first.
        // Failing that, a staged file whose length and hash match is published without downloading
        // again.
        if (stored.FileName != null && stored.ReadyContentHash != null)
        {
            var reused = await ReusePublishedAsync(stored, ct);
            if (reused != null)
                return reused;
            var preparedPath = Path.Combine(staging, stored.FileName);
            if (File.Exists(preparedPath) && await MatchesReadyFileAsync(
                    preparedPath, stored, ct))
                return await PublishAsync(stored, preparedPath, ct);
        }

        // The check runs before staging is cleared. An existing file with the requested name ends
        // the job with the "already exists" message.
        if (stored.RequestedFileName != null && File.Exists(Path.Combine(
                stored.Job.OutputDirectory, stored.RequestedFileName)))
            throw new DestinationExistsException();
        // Removes leftover files in staging, including any staged file that failed verification,
        // before the new download.
        foreach (var file in Directory.EnumerateFiles(staging))
            File.Delete(file);

        var result = await _downloader.DownloadWithProgressAsync(
            new Galtevel.Modules.Downloader.Models.HttpDownloadRequest(stored.Url, staging)
            {
                FileName = stored.RequestedFileName, HttpClientName = stored.HttpClientName,
                ParallelConnections = stored.ParallelConnections, MaxRetries = stored.MaxRetries,
                MaximumBytesPerSecond = stored.MaximumBytesPerSecond, Timeout = stored.Timeout,
                AllowOverwrite = false, WriteContext = WriteContext(stored),
                NetworkDownloadId = "http:" + stored.Job.Id
            },
            progress => MarkProgressAsync(stored, progress, ct), ct);
        var transferred = result;
        transferred = Path.GetFullPath(transferred);
        // The returned file must exist and lie directly inside staging once links are resolved.
        // Anything else throws InvalidDataException.
        if (!SamePath(CanonicalDirectory(Path.GetDirectoryName(transferred)!),
                CanonicalDirectory(staging)) || !File.Exists(transferred))
            throw new InvalidDataException("The HTTP transport returned an invalid output file.");
        var fileName = Path.GetFileName(transferred);
        // The name chosen by the downloader goes through the same checks as a requested name
        // before it is published.
        ValidateFileName(fileName);
        var length = new FileInfo(transferred).Length;
        var hash = await HashFileAsync(transferred, ct);
        // Length and hash are computed outside the gate. Only the ready metadata and the "Saving"
        // stage at 99% are committed under it. Publishing is reset to false because the new file
        // has not been renamed yet.
        await _gate.WaitAsync(ct);
        try
        {
            stored.FileName = fileName;
            stored.ReadyContentHash = hash;
            stored.ReadyLength = length;
            stored.Publishing = false;
            await CommitJobAsync(stored, stored.Job with
            {
                Stage = "Saving", CompletedBytes = length, TotalBytes = length, Percentage = 99,
                SpeedBytesPerSecond = null, UpdatedAt = DateTime.UtcNow
            });
        }
        finally
        {
            _gate.Release();
        }

        return await PublishAsync(stored, transferred, ct);
    }

    /// <summary>
    /// Applies only after PublishAsync has set Publishing, and only when the file at the target has
    /// the recorded length and hash.
    /// </summary>
    private static async Task<string?> ReusePublishedAsync(StoredJob stored, CancellationToken ct)
    {
        if (!stored.Publishing || stored.FileName == null ||
            stored.ReadyContentHash == null)
            return null;
        var published = Path.Combine(stored.Job.OutputDirectory, stored.FileName);
        return File.Exists(published) && await MatchesReadyFileAsync(
            published, stored, ct)
            ? published
            : null;
    }

    /// <summary>
    /// Copies the staged file to a temporary file in the output directory and forces it to disk.
    /// Under the gate, it then saves Publishing as true and renames the temporary file without
    /// overwriting. Once the rename succeeds, the staged copy is deleted.
    /// </summary>
    private async Task<string> PublishAsync(StoredJob stored, string prepared, CancellationToken ct)
    {
        Directory.CreateDirectory(stored.Job.OutputDirectory);
        var target = Path.Combine(stored.Job.OutputDirectory, stored.FileName!);
        if (File.Exists(target) || Directory.Exists(target))
            throw new DestinationExistsException();
        // The temporary name is fixed per job, and FileMode.Create truncates any leftover from an
        // earlier attempt.
        var temporary = Path.Combine(stored.Job.OutputDirectory, $".galtevel-http-{stored.Job.Id}.tmp");
        try
        {
            await using (var source = File.OpenRead(prepared))
            await using (var destination = new FileStream(temporary, FileMode.Create, FileAccess.Write,
                             FileShare.None))
            {
                if (_storageWrites == null)
                    await source.CopyToAsync(destination, ct);
                else
                    await _storageWrites.CopyFileAsync(source, destination, temporary, WriteContext(stored), ct);
                await destination.FlushAsync(ct);
                destination.Flush(true);
            }

            await _gate.WaitAsync(ct);
            try
            {
                // Publishing is saved before the rename. If the process stops right after the
                // rename, ReusePublishedAsync can then recognize the published file.
                stored.Publishing = true;
                await SaveAsync(stored);
                // Cancellation here leaves Publishing true without a renamed file. The next run
                // finds no published file and publishes again from the staged copy, which still
                // matches.
                ct.ThrowIfCancellationRequested();
                try
                {
                    File.Move(temporary, target, false);
                }
                catch (IOException) when (File.Exists(target) || Directory.Exists(target))
                {
                    throw new DestinationExistsException();
                }
            }
            finally
            {
                _gate.Release();
            }

            File.Delete(prepared);
            return target;
        }
        finally
        {
            if (File.Exists(temporary))
                File.Delete(temporary);
        }
    }

    private string StagingDirectory(StoredJob stored) => Path.Combine(_directory, "staging", stored.Job.Id);

    /// <summary>
    /// Length is compared first, and the file is hashed only when the lengths are equal.
    /// </summary>
    private static async Task<bool> MatchesReadyFileAsync(string path, StoredJob stored,
        CancellationToken ct) => new FileInfo(path).Length == stored.ReadyLength &&
                                 await HashFileAsync(path, ct) == stored.ReadyContentHash;

    /// <summary>
    /// Returns 64 uppercase hex digits, which is the format ValidateStored requires for
    /// ReadyContentHash.
    /// </summary>
    private static async Task<string> HashFileAsync(string path, CancellationToken ct)
    {
        await using var stream = File.OpenRead(path);
        var hash = await System.Security.Cryptography.SHA256.HashDataAsync(stream, ct);
        return Convert.ToHexString(hash);
    }

    /// <summary>
    /// The URL is trimmed and must be absolute http or https with no user info. Timeout must be
    /// positive or infinite. Connections must be 1–16, retries 0–10, and the speed limit
    /// non-negative.
    /// </summary>
    private static HttpDownloadRequest Validate(HttpDownloadRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        if (!Uri.TryCreate(request.Url?.Trim(), UriKind.Absolute, out var uri) ||
            uri.Scheme is not "http" and not "https" || !string.IsNullOrEmpty(uri.UserInfo))
            throw new ArgumentException("Provide an HTTP or HTTPS URL without embedded credentials.");
        if (string.IsNullOrWhiteSpace(request.OutputDirectory) || !Path.IsPathFullyQualified(request.OutputDirectory))
            throw new ArgumentException("Choose an absolute output directory.");
        if (request.FileName != null) ValidateFileName(request.FileName);
        if (request.Timeout <= TimeSpan.Zero && request.Timeout != Timeout.InfiniteTimeSpan)
            throw new ArgumentException("The HTTP download timeout must be positive.");
        if (request.ParallelConnections is < 1 or > 16 || request.MaxRetries is < 0 or > 10 ||
            request.MaximumBytesPerSecond < 0)
            throw new ArgumentException("Use 1–16 HTTP connections, 0–10 retries and a non-negative speed limit.");
        return request with
        {
            Url = new UriBuilder(uri) {Fragment = string.Empty}.Uri.AbsoluteUri,
            OutputDirectory = Path.TrimEndingDirectorySeparator(Path.GetFullPath(request.OutputDirectory)),
            Name = string.IsNullOrWhiteSpace(request.Name) ? null : request.Name.Trim(),
            IdempotencyKey = string.IsNullOrWhiteSpace(request.IdempotencyKey) ? null : request.IdempotencyKey
        };
    }

    /// <summary>
    /// Loaded records go through the same Validate rules, so an out-of-range value throws
    /// ArgumentException. The payload hash is recomputed and must match. Every listed file must be
    /// absolute and inside the output directory.
    /// </summary>
    private static void ValidateStored(StoredJob stored)
    {
        if (stored.Job.Files == null ||
            !Enum.IsDefined<HttpDownloadStatus>(stored.Job.Status))
            throw new InvalidDataException("The HTTP download record is invalid.");
        if (HashPayload(Validate(new HttpDownloadRequest
            {
                Url = stored.Url, OutputDirectory = stored.Job.OutputDirectory,
                FileName = stored.RequestedFileName, HttpClientName = stored.HttpClientName,
                ParallelConnections = stored.ParallelConnections, MaxRetries = stored.MaxRetries,
                MaximumBytesPerSecond = stored.MaximumBytesPerSecond, Timeout = stored.Timeout
            })) != stored.PayloadHash ||
            stored.Job.Files.Any(path => !Path.IsPathFullyQualified(path) ||
                                         !IsWithin(stored.Job.OutputDirectory, path)))
            throw new InvalidDataException("The HTTP download record is invalid.");
        if (stored.FileName != null)
            ValidateFileName(stored.FileName);
        // A ready hash requires a FileName, a non-negative ReadyLength and exactly 64 hex digits.
        if (stored.ReadyContentHash != null && ((stored.FileName == null) ||
                                                stored.ReadyLength is not { } or < 0 ||
                                                stored.ReadyContentHash.Length != 64 ||
                                                !stored.ReadyContentHash.All(Uri.IsHexDigit)))
            throw new InvalidDataException("The HTTP publication record is invalid.");
    }

    /// <summary>
    /// Device names are checked on every platform, case-insensitively, using the part before the
    /// first dot. For example, "nul.txt" and "com1.log" are rejected, while "com0" is allowed.
    /// </summary>
    private static void ValidateFileName(string name)
    {
        var reserved = name.Split('.')[0].ToUpperInvariant();
        if (string.IsNullOrWhiteSpace(name) || name.Length > 240 || name is "." or ".." ||
            name.EndsWith('.') || name.EndsWith(' ') || name.Any(char.IsControl) ||
            name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 ||
            name.IndexOfAny(":*?\"<>|\\/".ToCharArray()) >= 0 ||
            reserved is "CON" or "PRN" or "AUX" or "NUL" ||
            (reserved.Length == 4 && reserved[..3] is "COM" or "LPT" && reserved[3] is >= '1' and <= '9'))
            throw new ArgumentException("FileName must be a single valid file name.");
    }

    /// <summary>
    /// Takes the unescaped last segment of the URL path, so ".../a%20b.zip" gives "a b.zip". A path
    /// ending in "/" yields an empty name, which fails validation and falls back to the fixed
    /// label.
    /// </summary>
    private static string SuggestedFileName(string url)
    {
        var name = Uri.UnescapeDataString(Path.GetFileName(new Uri(url).AbsolutePath));
        try
        {
            ValidateFileName(name);
            return name;
        }
        catch (ArgumentException)
        {
            return "HTTP download";
        }
    }

    /// <summary>
    /// A null file name or client name contributes an empty line to the hashed text. The output
    /// directory and ownership fields are not hashed; EnsureQueuedAsync compares them separately.
    /// </summary>
    private static string HashPayload(HttpDownloadRequest request) => Convert.ToHexString(
        System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(
            $"{request.Url}\n{request.FileName}\n{request.HttpClientName}")));

    /// <summary>
    /// Cases are tested in order, so DestinationExistsException is matched before the broader
    /// IOException case that also covers it.
    /// </summary>
    private static string SafeError(Exception? exception) => exception switch
    {
        LocalStorageException local => local.Code,
        DestinationExistsException => "The output file already exists. Choose another name or directory.",
        TimeoutException => "The HTTP download timed out. Retry to continue from verified partial files.",
        OperationCanceledException => "The HTTP transfer was interrupted. Retry to continue from verified partial files.",
        UnauthorizedAccessException => "Access to the HTTP download directory was denied.",
        IOException => "The HTTP transfer failed while verifying data or accessing files. Retry or check the destination.",
        ArgumentException or InvalidDataException => "The HTTP download request or saved record is invalid.",
        _ => "The HTTP transfer failed. Check the source and network settings, then retry."
    };

    /// <summary>
    /// Completion runs continuations asynchronously. Code awaiting it therefore resumes elsewhere,
    /// not inline in RunAsync's finally block, which still holds the gate at that point.
    /// </summary>
    private sealed class ActiveTransfer(CancellationTokenSource cancellation)
    {
        public CancellationTokenSource Cancellation {get;} = cancellation;
        public TaskCompletionSource Completion {get;} =
            new(TaskCreationOptions.RunContinuationsAsynchronously);
    }

    /// <summary>
    /// This is a record, so with creates shallow copies. CommitJobAsync uses this only to save a
    /// changed copy, and updates the live instance's Job only after the save succeeds.
    /// </summary>
    private sealed record StoredJob
    {
        public StorageWriteContext? WriteContext { get; init; }
        public required HttpDownloadJob Job { get; set; }
        public string? IdempotencyKey { get; init; }
        public required string PayloadHash { get; init; }
        public required string Url { get; init; }
        public string? RequestedFileName { get; init; }
        public string? FileName { get; set; }
        public string? HttpClientName { get; set; }
        /// <summary>
        /// These defaults apply when a record omits the field.
        /// </summary>
        public int ParallelConnections { get; set; } = 4;
        public int MaxRetries { get; set; } = 3;
        public long MaximumBytesPerSecond { get; set; }
        public TimeSpan Timeout { get; set; } = TimeSpan.FromHours(4);
        /// <summary>
        /// ReadyLength, ReadyContentHash and FileName describe the last verified staged file. They
        /// remain set after publishing, so a later run can match the published file.
        /// </summary>
        public long? ReadyLength { get; set; }
        /// <summary>
        /// Set just before the final rename and left true after a successful publish. TransferAsync
        /// resets it when a new file is staged.
        /// </summary>
        public bool Publishing { get; set; }
        public string? ReadyContentHash { get; set; }
        public bool OutputDirectoryIsAppDataRelative { get; init; }
        public bool[]? FilePathsAreAppDataRelative { get; init; }
    }

    /// <summary>
    /// It derives from IOException, so I/O handlers also catch it. SafeError maps it to its own
    /// message before reaching the general I/O case.
    /// </summary>
    private sealed class DestinationExistsException : IOException;
}
