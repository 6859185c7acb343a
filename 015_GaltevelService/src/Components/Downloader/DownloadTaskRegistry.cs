/*
 * Keeps download task rows in the database tied to their managed downloads. A binding is matched
 * by its task id first, then by its managed download id, and a new queued task is made when
 * neither finds a row. A task's user-stopped flag is set by looking it up through its managed
 * download id.
 */
using Galtevel.RenviRix.Business;
using Galtevel.RenviRix.Business.Components.Downloader.Models.Db;
using Microsoft.EntityFrameworkCore;

namespace Galtevel.Service.Components.Downloader;

public sealed class DownloadTaskRegistry(GaltevelDbContext db) : IDownloadTaskRegistry
{
    public async Task<int> EnsureBindingAsync(DownloadCenterBinding binding, CancellationToken ct)
    {
        // A task id that matches no row falls through to the lookup by managed download id.
        var task = (binding.DownloadTaskId is { } id
                       ? await db.DownloadTasks.FirstOrDefaultAsync(t => t.Id == id, ct)
                       : null) ??
                   await db.DownloadTasks.FirstOrDefaultAsync(t => t.ManagedDownloadId == binding.ManagedDownloadId, ct);
        if (task == null)
        {
            task = new DownloadTaskDbModel
            {
                Name = binding.Name, Key = binding.ManagedDownloadId, Status = DownloadTaskStatus.Queued,
                DownloadPath = binding.OutputDirectory, CreatedAt = DateTime.UtcNow
            };
            db.DownloadTasks.Add(task);
        }

        // This is the only save in the method, so an existing task whose managed download id
        // already matches is returned without writing anything.
        if (task.ManagedDownloadId != binding.ManagedDownloadId)
        {
            task.ManagedDownloadId = binding.ManagedDownloadId;
            task.UpdatedAt = DateTime.UtcNow;
            await db.SaveChangesAsync(ct);
        }

        return task.Id;
    }

    public async Task SetUserStoppedAsync(string managedDownloadId, bool userStopped, CancellationToken ct)
    {
        var task = await db.DownloadTasks.FirstOrDefaultAsync(t => t.ManagedDownloadId == managedDownloadId, ct);
        // Unknown downloads and unchanged flags return without a save.
        if (task == null || task.UserStopped == userStopped)
            return;
        task.UserStopped = userStopped;
        task.UpdatedAt = DateTime.UtcNow;
        await db.SaveChangesAsync(ct);
    }
}
