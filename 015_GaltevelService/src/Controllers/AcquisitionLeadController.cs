using Bootstrap.Models.ResponseModels;
using Galtevel.Abstractions.Services;
using Galtevel.Infrastructures.Components.App;
using Galtevel.Modules.Acquisition.Abstractions.Components;
using Galtevel.Modules.Acquisition.Abstractions.Models.Db;
using Galtevel.Modules.Acquisition.Abstractions.Models.Domain;
using Galtevel.Modules.Acquisition.Abstractions.Models.Domain.Constants;
using Galtevel.RenviRix.Business;
using Galtevel.RenviRix.Models.Constants.AdditionalItems;
using Galtevel.Service.Components.Acquisition.Downloads;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace Galtevel.Service.Controllers;

/// <summary>Starts acquisitions for resources from their leads.</summary>
public sealed class AcquisitionLeadController(GaltevelDbContext db, IResourceService resources, AppService app,
    IServiceScopeFactory scopes)
    : ControllerBase
{
    /// <summary>
    /// Keeps the torrent in the data directory and records a pending acquisition of the resource
    /// that starts from it, delivering into the resource's folder, and runs it in the background;
    /// answers the acquisition's id.
    /// </summary>
    [NonAction]
    public async Task<SingletonResponse<int>> AddTorrent(int resourceId, IFormFile file, CancellationToken ct)
    {
        var resource = await resources.Get(resourceId, ResourceAdditionalItem.None)
                       ?? throw new KeyNotFoundException($"No resource has id {resourceId}.");
        var directory = Directory.CreateDirectory(Path.Combine(app.AppDataDirectory, "acquisition", "torrents")).FullName;
        var path = Path.Combine(directory, $"{Guid.NewGuid():N}.torrent");
        await using (var stream = new FileStream(path, FileMode.CreateNew))
            await file.CopyToAsync(stream, ct);
        var now = DateTime.UtcNow;
        var task = new AcquisitionTaskDbModel
        {
            ResourceId = resource.Id,
            Title = Path.GetFileNameWithoutExtension(file.FileName),
            LeadKind = AcquisitionLeadKind.Torrent,
            LeadValue = path,
            Status = AcquisitionStatus.Pending,
            TargetDirectory = Directory.Exists(resource.Path) ? resource.Path : null,
            CreatedAt = now,
            UpdatedAt = now
        };
        db.AcquisitionTasks.Add(task);
        await db.SaveChangesAsync(ct);
        _ = Task.Run(() => Download(scopes, task.Id));
        return new SingletonResponse<int>(task.Id);
    }

    /// <summary>
    /// Hands the stored torrent to the BitTorrent manager with the target directory as working
    /// directory, in a scope of its own: the acquisition goes Running, then Completed, or Failed
    /// with the manager's reason.
    /// </summary>
    private static async Task Download(IServiceScopeFactory scopes, int taskId)
    {
        using var scope = scopes.CreateScope();
        var services = scope.ServiceProvider;
        var db = services.GetRequiredService<GaltevelDbContext>();
        var task = await db.AcquisitionTasks.SingleAsync(t => t.Id == taskId);
        task.Status = AcquisitionStatus.Running;
        task.UpdatedAt = DateTime.UtcNow;
        await db.SaveChangesAsync();
        try
        {
            var ctx = new AcquisitionStepContext(services, services.GetRequiredService<ILogger<AcquisitionLeadController>>(),
                (_, _) => Task.CompletedTask, task.TargetDirectory!, AcquisitionTaskId: task.Id);
            await ManagedTorrentDownload.DownloadAsync(ctx, new AcquisitionWorkItem { Title = task.Title },
                TimeSpan.FromDays(30), CancellationToken.None, metadata: await System.IO.File.ReadAllBytesAsync(task.LeadValue!));
            task.Status = AcquisitionStatus.Completed;
            task.CompletedAt = DateTime.UtcNow;
        }
        catch (Exception e)
        {
            task.Status = AcquisitionStatus.Failed;
            task.Error = e.Message;
        }

        task.UpdatedAt = DateTime.UtcNow;
        await db.SaveChangesAsync();
    }
}
