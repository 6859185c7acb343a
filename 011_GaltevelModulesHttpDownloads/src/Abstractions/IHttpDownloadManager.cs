using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Galtevel.Modules.HttpDownloads.Models;

namespace Galtevel.Modules.HttpDownloads.Abstractions;

public interface IHttpDownloadManager
{
    Task InitializeAsync(CancellationToken ct = default);

    Task<IReadOnlyList<HttpDownloadJob>> ListAsync(CancellationToken ct = default);

    Task<HttpDownloadJob?> GetAsync(string id, CancellationToken ct = default);

    Task<HttpDownloadJob?> FindByIdempotencyKeyAsync(string key, CancellationToken ct = default);

    /// <summary>
    /// Queues at most once per idempotency key. A repeat request still returns a job instead of
    /// adding another.
    /// </summary>
    Task<HttpDownloadJob> EnsureQueuedAsync(HttpDownloadRequest request, CancellationToken ct = default);

    Task<HttpDownloadJob?> StopAsync(string id, CancellationToken ct = default);

    Task<HttpDownloadJob?> ResumeAsync(string id, CancellationToken ct = default);

    Task<HttpDownloadJob?> RecheckAsync(string id, CancellationToken ct = default);

    Task DeleteAsync(string id, CancellationToken ct = default);

    Task<HttpDownloadJob?> WaitForCompletionAsync(
        string id,
        Func<HttpDownloadJob, Task>? progress = null,
        bool stopOnCancellation = false,
        CancellationToken ct = default);

    Task ShutdownAsync(CancellationToken ct = default);

    // ---- Status snapshot ----

    /// <summary>
    /// Snapshot of the jobs for a status view. The default implementation returns no jobs.
    /// </summary>
    Task<IReadOnlyList<HttpDownloadJob>> ReadSnapshotAsync(
        CancellationToken ct = default) =>
        Task.FromResult<IReadOnlyList<HttpDownloadJob>>(System.Array.Empty<HttpDownloadJob>());

    /// <summary>
    /// Filtered view of <see cref="ReadSnapshotAsync"/>.
    /// <para>
    /// Keeps active (Queued / Running / Stopping) jobs, jobs whose parent
    /// (<see cref="HttpDownloadJob.DownloadTaskId"/>) is in <paramref name="activeParents"/>, and jobs
    /// whose id is in <paramref name="observedIds"/>. File lists are left out of the result.
    /// </para>
    /// </summary>
    public async Task<IReadOnlyList<HttpDownloadJob>> ReadActiveStatusAsync(
        IReadOnlySet<int> activeParents,
        CancellationToken ct,
        IReadOnlySet<string>? observedIds = null)
    {
        // ReadSnapshotAsync returns no jobs unless an implementation overrides it, so without an
        // override this method always returns an empty list.
        var snapshot = await ReadSnapshotAsync(ct);
        // A job with no DownloadTaskId passes only if it is active or observed. `with` copies each
        // kept job, so the snapshot's own jobs keep their Files.
        return snapshot
            .Where(j =>
                // Active jobs always flow.
                j.Status is HttpDownloadStatus.Queued or HttpDownloadStatus.Running or HttpDownloadStatus.Stopping ||
                // Otherwise must belong to one of the caller's *active* parents.
                (j.DownloadTaskId is { } did && activeParents.Contains(did)) ||
                // …or be a job the caller is observing.
                (observedIds is not null && observedIds.Contains(j.Id)))
            .Select(j => j with { Files = System.Array.Empty<string>() })
            .ToArray();
    }
}
