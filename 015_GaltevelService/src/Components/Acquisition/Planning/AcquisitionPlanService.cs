using Galtevel.Modules.Acquisition.Abstractions.Models.Domain.Constants;
using Galtevel.RenviRix.Business;
using Microsoft.EntityFrameworkCore;

namespace Galtevel.Service.Components.Acquisition.Planning;

/// <summary>Changes to acquisition plans that apply only at the plan revision the caller saw.</summary>
public sealed class AcquisitionPlanService(GaltevelDbContext db)
{
    /// <summary>
    /// Retitles a draft (a pending task not deleted) still at <paramref name="expectedRevision"/>
    /// and moves it to the next revision; false when no such draft is there.
    /// </summary>
    public async Task<bool> RenameDraftAsync(int id, string title, int expectedRevision, CancellationToken ct) =>
        await db.AcquisitionTasks
            .Where(t => t.Id == id && t.DeletedAt == null && t.Status == AcquisitionStatus.Pending && t.PlanRevision == expectedRevision)
            .ExecuteUpdateAsync(s => s
                .SetProperty(t => t.Title, title)
                .SetProperty(t => t.PlanRevision, t => t.PlanRevision + 1)
                .SetProperty(t => t.UpdatedAt, DateTime.UtcNow), ct) == 1;
}
