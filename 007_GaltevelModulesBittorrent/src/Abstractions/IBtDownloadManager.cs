/*
 * Defines the contract for managing BitTorrent download jobs, which callers see only as
 * BtDownloadJob snapshots. A caller initializes the manager once, then uses EnsureQueuedAsync to
 * create a job or get the existing one for an idempotency key. After that, the caller controls
 * each job by id and can wait for it to end. Two default members let UI code read a filtered
 * snapshot without blocking, and the legacy magnet lookups return null unless an implementation
 * overrides them.
 */
using Galtevel.Modules.Bittorrent.Models;

namespace Galtevel.Modules.Bittorrent.Abstractions;

/// <summary>
/// 项目内 BT 下载任务管理：外部只能看到 <see cref="BtDownloadJob"/> 快照。
/// </summary>
public interface IBtDownloadManager
{
    /// <summary>初始化；必须在任何调用前执行一次。</summary>
    Task InitializeAsync(CancellationToken ct = default);

    /// <summary>读状态快照</summary>
    Task<IReadOnlyList<BtDownloadJob>> ListAsync(CancellationToken ct = default);

    Task<BtDownloadJob> GetAsync(string id, CancellationToken ct = default);

    /// <summary>按业务幂等键查</summary>
    Task<BtDownloadJob> FindByIdempotencyKeyAsync(string key, CancellationToken ct = default);

    /// <summary>
    /// 同一幂等键只认同一任务 —— 已有则返回该任务，真无则创建 + 下发。
    /// </summary>
    Task<BtDownloadJob> EnsureQueuedAsync(BtDownloadRequest request, CancellationToken ct = default);

    Task<BtDownloadJob> StopAsync(string id, CancellationToken ct = default);
    Task<BtDownloadJob> ResumeAsync(string id, CancellationToken ct = default);

    /// <summary>手动重新校验</summary>
    Task<BtDownloadJob> RecheckAsync(string id, CancellationToken ct = default);

    /// <summary>删除任务</summary>
    Task DeleteAsync(string id, CancellationToken ct = default);

    /// <summary>等待任务结束，返回结束时的快照</summary>
    Task<BtDownloadJob> WaitForCompletionAsync(
        string id, Func<BtDownloadJob, Task>? progress = null, bool stopOnCancellation = false,
        CancellationToken ct = default);

    Task ShutdownAsync(CancellationToken ct = default);

    /// <summary>
    /// UI 用：非阻塞读当前已知快照。
    /// 默认实现返回空列表。
    /// </summary>
    Task<IReadOnlyList<BtDownloadJob>> ReadSnapshotAsync(CancellationToken ct = default) =>
        Task.FromResult<IReadOnlyList<BtDownloadJob>>(Array.Empty<BtDownloadJob>());

    /// <summary>
    /// UI 决策消费的轻量快照：只保留需要跟随下载 task 生命周期的任务，并清空 Files 字段。
    /// </summary>
    async Task<IReadOnlyList<BtDownloadJob>> ReadActiveStatusAsync(
        IReadOnlySet<int> activeParents, CancellationToken ct,
        IReadOnlySet<string>? observedIds = null)
    {
        // A job is kept when it is Queued, Running or Stopping, when its DownloadTaskId is in
        // activeParents, or when its Id is in observedIds. A null observedIds adds no jobs. Each
        // kept job is copied with an empty Files collection. For example, a Stopped job with task
        // id 7 is kept only if activeParents contains 7 or its id is observed. The default
        // ReadSnapshotAsync returns an empty array, so this method returns an empty list unless an
        // implementation overrides it.
        return (await ReadSnapshotAsync(ct))
            .Where(j => j.Status is BtDownloadStatus.Queued or BtDownloadStatus.Running or BtDownloadStatus.Stopping ||
                        (j.DownloadTaskId is { } by && activeParents.Contains(by)) ||
                        (observedIds is not null && observedIds.Contains(j.Id)))
            .Select(j => j with {Files = []})
            .ToArray();
    }

    /// <summary>按 legacy magnet 查一条任务，无则 null。默认实现返回 null。</summary>
    Task<BtDownloadJob> InspectLegacyWorkflowMagnetAsync(BtLegacyWorkflowMagnet dispatch,
        CancellationToken ct = default) =>
        Task.FromResult<BtDownloadJob>(null);

    /// <summary>按 legacy magnet 恢复任务。默认实现返回 null。</summary>
    Task<BtDownloadJob> ResumeLegacyWorkflowMagnetAsync(BtLegacyWorkflowMagnet dispatch,
        CancellationToken ct = default) =>
        Task.FromResult<BtDownloadJob>(null);
}
