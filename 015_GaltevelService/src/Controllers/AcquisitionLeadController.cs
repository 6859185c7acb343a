using Bootstrap.Models.ResponseModels;
using Galtevel.Abstractions.Services;
using Galtevel.Infrastructures.Components.App;
using Galtevel.Modules.Acquisition.Abstractions.Models.Db;
using Galtevel.Modules.Acquisition.Abstractions.Models.Domain.Constants;
using Galtevel.RenviRix.Business;
using Galtevel.RenviRix.Models.Constants.AdditionalItems;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace Galtevel.Service.Controllers;

/// <summary>Starts acquisitions for resources from their leads.</summary>
public sealed class AcquisitionLeadController(GaltevelDbContext db, IResourceService resources, AppService app)
    : ControllerBase
{
    /// <summary>
    /// Keeps the torrent in the data directory and records a pending acquisition of the resource
    /// that starts from it, delivering into the resource's folder; answers the acquisition's id.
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
        return new SingletonResponse<int>(task.Id);
    }
}
