/*
 * Adopts folders as completed LocalFolder acquisition tasks in three stages: preview classifies
 * each folder, capacity sums ready bytes per volume, and apply stores a running batch. All batch
 * state lives in an in-memory dictionary mirrored to one JSON file per batch, and every read or
 * write of it happens under _gate. Apply and resume release _signal, which wakes ExecuteAsync; the
 * worker then adopts one pending folder at a time from the oldest running batch. Because batches
 * are reloaded from disk on first access, running batches continue after a restart.
 */
using System.Text.Json;
using Galtevel.Abstractions.Components.FileSystem;
using Galtevel.Infrastructures.Components.App;
using Galtevel.Modules.Acquisition.Abstractions.Models.Db;
using Galtevel.Modules.Acquisition.Abstractions.Models.Domain.Constants;
using Galtevel.RenviRix.Business;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Hosting;

namespace Galtevel.Service.Components.Acquisition.Planning;

/// <summary>
/// Previews, sizes up and runs batches that adopt folders already on disk as completed
/// acquisitions (lead kind LocalFolder), so that work already done is recovered instead of
/// acquired again. Batches are kept as JSON files in the data directory; a running batch goes on
/// in the background, one folder at a time, and again after a restart.
/// </summary>
public sealed class AcquisitionLocalRecoveryBatchService(AppService app, IServiceScopeFactory scopes) : BackgroundService
{
    /// <summary>
    /// Guards _batches and the batch files. The database and guard work in the methods runs outside
    /// it.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Starts at zero. Each release wakes the worker once more, and a spare release only causes an
    /// extra pass that finds nothing to do.
    /// </summary>
    private readonly SemaphoreSlim _signal = new(0);
    /// <summary>
    /// Null until Batches loads it from disk on first access.
    /// </summary>
    private Dictionary<string, AcquisitionLocalRecoveryBatch>? _batches;

    private string Folder => Path.Combine(app.AppDataDirectory, "acquisition", "local-recovery-batches");

    public async Task<AcquisitionLocalRecoveryBatchPreview> PreviewAsync(AcquisitionLocalRecoveryBatchPreviewInput input,
        CancellationToken ct, Func<string, Task> guard, bool restricted)
    {
        // Throws for an empty list or a relative path, and runs the guard on each normalized path.
        var directories = await Directories(input.Directories, guard);
        using var scope = scopes.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<GaltevelDbContext>();
        // Lead values of non-deleted LocalFolder tasks, compared with the same platform rule as
        // the folders below.
        var adopted = (await db.AcquisitionTasks.AsNoTracking()
                .Where(t => t.LeadKind == AcquisitionLeadKind.LocalFolder && t.DeletedAt == null && t.LeadValue != null)
                .Select(t => t.LeadValue!).ToListAsync(ct))
            .ToHashSet(PathComparer);
        var seen = new HashSet<string>(PathComparer);
        var items = new List<AcquisitionLocalRecoveryBatchPreviewItem>();
        foreach (var directory in directories)
        {
            ct.ThrowIfCancellationRequested();
            var title = Path.GetFileName(directory);
            // Checks run in this order: duplicate, missing, then adopted, empty or ready. A folder
            // listed twice gets "duplicate" with zero counts on its second entry.
            if (!seen.Add(directory)) items.Add(new(directory, "duplicate", title, 0, 0));
            else if (!Directory.Exists(directory)) items.Add(new(directory, "missing", title, 0, 0));
            else
            {
                // Walks the whole tree to count files and sum their lengths, even for a folder
                // that is already adopted.
                var files = new DirectoryInfo(directory).EnumerateFiles("*", SearchOption.AllDirectories).ToList();
                var status = adopted.Contains(directory) ? "adopted" : files.Count == 0 ? "empty" : "ready";
                items.Add(new(directory, status, title, files.Count, files.Sum(f => f.Length)));
            }
        }

        // Only ready folders count toward the totals; duplicates, missing, empty and adopted
        // folders do not.
        var ready = items.Where(i => i.Status == "ready").ToList();
        return new AcquisitionLocalRecoveryBatchPreview(items, ready.Count, ready.Sum(i => i.TotalBytes));
    }

    public async Task<AcquisitionLocalRecoveryBatchCapacityPreview> PreviewCapacityAsync(
        AcquisitionLocalRecoveryBatchCapacityInput input, CancellationToken ct, Func<string, Task> guard)
    {
        var preview = await PreviewAsync(new AcquisitionLocalRecoveryBatchPreviewInput(input.Directories), ct, guard, false);
        // The target is guarded only when one is given; otherwise each folder is measured where it
        // lies.
        if (!string.IsNullOrWhiteSpace(input.TargetDirectory)) await guard(input.TargetDirectory);
        // Ready folders are grouped by the value StorageVolumes.Measure returns. For example,
        // folders of 3 GB and 2 GB on a volume with 4 GB free sum to 5 GB, so that volume does not
        // fit.
        var volumes = preview.Items.Where(i => i.Status == "ready")
            .GroupBy(i => StorageVolumes.Measure(string.IsNullOrWhiteSpace(input.TargetDirectory) ? i.Directory : input.TargetDirectory))
            .Select(g => new AcquisitionLocalRecoveryVolume(g.Key.VolumePath, g.Sum(i => i.TotalBytes), g.Key.AvailableBytes,
                g.Sum(i => i.TotalBytes) <= g.Key.AvailableBytes))
            .ToList();
        // With no ready folders the volume list is empty, and All returns true.
        return new AcquisitionLocalRecoveryBatchCapacityPreview(volumes, preview.ReadyBytes, volumes.All(v => v.Fits));
    }

    public async Task<AcquisitionLocalRecoveryBatch> ApplyAsync(AcquisitionLocalRecoveryBatchApplyInput input,
        CancellationToken ct, Func<string, Task> guard, bool restricted)
    {
        var preview = await PreviewAsync(new AcquisitionLocalRecoveryBatchPreviewInput(input.Directories), ct, guard, restricted);
        // Only ready folders become pending items. Everything else is dropped from the batch.
        var items = preview.Items.Where(i => i.Status == "ready")
            .Select(i => new AcquisitionLocalRecoveryBatchItem(i.Directory, i.Title, "pending")).ToList();
        if (items.Count == 0) throw new ArgumentException("LOCAL_BATCH_NOTHING_TO_RECOVER");
        var now = DateTime.UtcNow;
        // The id is a GUID in "N" format and also serves as the file name.
        var batch = new AcquisitionLocalRecoveryBatch(Guid.NewGuid().ToString("N"), "running", restricted, now, now, items);
        lock (_gate) Save(batch);
        // Wakes the worker for the new batch.
        _signal.Release();
        return batch;
    }

    public Task<IReadOnlyList<AcquisitionLocalRecoveryBatch>> ListAsync(CancellationToken ct)
    {
        // Newest batch first. A list is copied out so callers never hold the live dictionary.
        lock (_gate)
            return Task.FromResult<IReadOnlyList<AcquisitionLocalRecoveryBatch>>(
                Batches.Values.OrderByDescending(b => b.CreatedAt).ToList());
    }

    public Task<AcquisitionLocalRecoveryBatch> GetAsync(string batchId, CancellationToken ct)
    {
        lock (_gate) return Task.FromResult(Find(batchId));
    }

    /// <summary>
    /// pause stops a running batch after its current folder, resume runs a paused one again (its
    /// remaining folders pass the guard first), cancel skips every folder not yet adopted.
    /// </summary>
    public async Task<AcquisitionLocalRecoveryBatch> CommandAsync(string batchId, string command, CancellationToken ct,
        Func<string, Task>? guard)
    {
        // The guard runs before the lock because it is awaited, and C# does not allow an await
        // inside a lock. It checks only pending folders.
        if (command == "resume" && guard is not null)
        {
            AcquisitionLocalRecoveryBatch current;
            lock (_gate) current = Find(batchId);
            foreach (var item in current.Items.Where(i => i.Status == "pending")) await guard(item.Directory);
        }

        AcquisitionLocalRecoveryBatch batch;
        lock (_gate)
        {
            batch = Find(batchId);
            // A known command in the wrong state throws, for example "pause" on a paused batch
            // gives LOCAL_BATCH_NOT_PAUSEABLE. Cancel turns pending items into skipped and leaves
            // adopted and failed items as they are.
            batch = (command, batch.Status) switch
            {
                ("pause", "running") => batch with { Status = "paused" },
                ("resume", "paused") => batch with { Status = "running" },
                ("cancel", "running" or "paused") => batch with
                {
                    Status = "cancelled",
                    Items = [.. batch.Items.Select(i => i.Status == "pending" ? i with { Status = "skipped" } : i)]
                },
                ("pause" or "resume" or "cancel", _) => throw new ArgumentException($"LOCAL_BATCH_NOT_{command.ToUpperInvariant()}ABLE"),
                _ => throw new ArgumentException("LOCAL_BATCH_UNKNOWN_COMMAND")
            };
            Save(batch with { UpdatedAt = DateTime.UtcNow });
        }

        // A resumed batch needs the worker to wake up.
        if (batch.Status == "running") _signal.Release();
        return batch;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Drains every running batch, then sleeps until the next signal. On startup the first
        // drain picks up batches left running before a restart.
        while (!stoppingToken.IsCancellationRequested)
        {
            while (await AdoptNextAsync(stoppingToken))
            {
            }

            await _signal.WaitAsync(stoppingToken);
        }
    }

    /// <summary>Adopts the next pending folder of a running batch; false when none is left.</summary>
    private async Task<bool> AdoptNextAsync(CancellationToken ct)
    {
        AcquisitionLocalRecoveryBatch batch;
        AcquisitionLocalRecoveryBatchItem item;
        lock (_gate)
        {
            // The oldest running batch is worked first, so batches run one after another, each in
            // its item order.
            batch = Batches.Values.Where(b => b.Status == "running").OrderBy(b => b.CreatedAt).FirstOrDefault()!;
            if (batch is null) return false;
            item = batch.Items.FirstOrDefault(i => i.Status == "pending")!;
            // A batch with no pending items is closed. Returning true makes the loop look for the
            // next batch.
            if (item is null)
            {
                Save(batch with { Status = "completed", UpdatedAt = DateTime.UtcNow });
                return true;
            }
        }

        AcquisitionLocalRecoveryBatchItem done;
        // The folder is checked again, since it may have gone after the preview.
        if (!Directory.Exists(item.Directory)) done = item with { Status = "failed", Error = "LOCAL_BATCH_FOLDER_MISSING" };
        else
        {
            using var scope = scopes.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<GaltevelDbContext>();
            var now = DateTime.UtcNow;
            // An existing non-deleted task for the same exact path is reused, so adopting a folder
            // twice creates no second task.
            var task = await db.AcquisitionTasks.FirstOrDefaultAsync(t => t.LeadKind == AcquisitionLeadKind.LocalFolder &&
                t.DeletedAt == null && t.LeadValue == item.Directory, ct) ?? new AcquisitionTaskDbModel
            {
                Title = item.Title,
                LeadKind = AcquisitionLeadKind.LocalFolder,
                LeadValue = item.Directory,
                Status = AcquisitionStatus.Completed,
                TargetDirectory = item.Directory,
                CreatedAt = now,
                UpdatedAt = now,
                CompletedAt = now
            };
            // An Id of 0 means no existing task was found and the new one must be inserted.
            if (task.Id == 0) db.AcquisitionTasks.Add(task);
            await db.SaveChangesAsync(ct);
            // After the save, a new task has its database Id.
            done = item with { Status = "adopted", AcquisitionTaskId = task.Id };
        }

        // The batch is read again because a command may have replaced it while the lock was
        // released.
        lock (_gate)
        {
            // A pause or cancel that came meanwhile keeps its status; the folder's outcome stands.
            var current = Find(batch.Id);
            Save(current with
            {
                UpdatedAt = DateTime.UtcNow,
                Items = [.. current.Items.Select(i => i.Directory == item.Directory && i.Status != "adopted" ? done : i)]
            });
        }

        return true;
    }

    private static async Task<List<string>> Directories(IReadOnlyList<string>? directories, Func<string, Task> guard)
    {
        // A null or empty list is rejected before any folder is looked at.
        if (directories is not { Count: > 0 }) throw new ArgumentException("LOCAL_BATCH_EMPTY");
        var result = new List<string>();
        foreach (var directory in directories)
        {
            if (string.IsNullOrWhiteSpace(directory) || !Path.IsPathFullyQualified(directory))
                throw new ArgumentException("LOCAL_BATCH_PATH_INVALID");
            // GetFullPath resolves "." and "..", and the trailing separator is trimmed, so "C:\a\"
            // and "C:\a" become the same key.
            var full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(directory));
            await guard(full);
            result.Add(full);
        }

        return result;
    }

    /// <summary>
    /// On Windows, paths differing only in case count as one folder.
    /// </summary>
    private static readonly StringComparer PathComparer =
        OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal;

    private AcquisitionLocalRecoveryBatch Find(string batchId) =>
        Batches.GetValueOrDefault(batchId) ?? throw new KeyNotFoundException($"No local recovery batch {batchId}.");

    /// <summary>
    /// Loaded once from every JSON file in the folder. A duplicate id or an unreadable file makes
    /// the load throw, so this must be accessed under _gate.
    /// </summary>
    private Dictionary<string, AcquisitionLocalRecoveryBatch> Batches => _batches ??= Directory.Exists(Folder)
        ? Directory.EnumerateFiles(Folder, "*.json")
            .Select(f => JsonSerializer.Deserialize<AcquisitionLocalRecoveryBatch>(File.ReadAllText(f))!)
            .ToDictionary(b => b.Id)
        : [];

    private void Save(AcquisitionLocalRecoveryBatch batch)
    {
        Directory.CreateDirectory(Folder);
        var path = Path.Combine(Folder, $"{batch.Id}.json");
        // Writing to a temporary file and then moving it over the old one means an interrupted
        // write never leaves a half-written batch file.
        File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(batch));
        File.Move(path + ".tmp", path, overwrite: true);
        // The cache is updated only after the file write succeeds.
        Batches[batch.Id] = batch;
    }
}
