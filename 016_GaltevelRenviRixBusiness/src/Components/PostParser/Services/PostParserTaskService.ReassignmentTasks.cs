/*
 * Turns selected page facts into PostParserTask results by loading their non-deleted task rows,
 * the workflow runs those rows reference, and any postParser task handoffs, then mapping each row
 * through MapPostParserTask. All reads are untracked. Results follow task id order, and facts
 * without a live row are dropped.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Galtevel.RenviRix.Business.Components.PostParser.Models.Db;
using Galtevel.RenviRix.Business.Components.PostParser.Models.Domain;
using Galtevel.Modules.Acquisition.Abstractions.Models.Db;
using Galtevel.RenviRix.Business.Extensions;
using Microsoft.EntityFrameworkCore;
using Galtevel.Modules.Workflow.Abstractions.Models.Db;
using Galtevel.Modules.Workflow.Abstractions.Models.Domain.Constants;

namespace Galtevel.RenviRix.Business.Components.PostParser.Services;

public partial class PostParserTaskService<TDbContext> : IPostParserTaskService where TDbContext : DbContext
{
    public async Task<List<PostParserTask>> BuildReassignmentTasks(
        List<ParserPageFact> selected, CancellationToken ct)
    {
        // Empty input returns before any query runs.
        if (selected.Count == 0) return [];

        var ids = selected.Select(f => f.Id).ToList();
        var entityRows = await ParserTasks.AsNoTracking()
            .Where(t => ids.Contains(t.Id) && !t.IsDeleted)
            .OrderBy(t => t.Id)
            .ToListAsync(ct);

        var runIds = entityRows.Where(t => t.WorkflowRunId.HasValue).Select(t => t.WorkflowRunId!.Value).ToList();
        var runs = await dbContext.Set<WorkflowRunDbModel>().AsNoTracking().Where(r => runIds.Contains(r.Id))
            .Select(r => new { r.Id, r.Status, r.ErrorMessage, r.CompletedAt })
            .ToDictionaryAsync(r => r.Id, ct);

        // Handoff SourceId is a string, so ids are formatted invariantly, e.g. 42 becomes "42".
        var sourceIds = ids.Select(i => i.ToString(CultureInfo.InvariantCulture)).ToList();
        var handoffs = await dbContext.Set<AcquisitionHandoffDbModel>().AsNoTracking()
            .Where(h => h.SourceModule == "postParser" && h.SourceKind == "task" && sourceIds.Contains(h.SourceId))
            .ToListAsync(ct);
        // Two handoffs sharing both SourceId and SourceRevision would make ToDictionary throw.
        var handoffsBySource = handoffs.ToDictionary(h => (h.SourceId, h.SourceRevision));

        return entityRows.Select(t =>
            {
                // Every row's id came from selected, so First finds a match; duplicate facts
                // resolve to the first.
                var fact = selected.First(f => f.Id == t.Id);
                // Run stays null when the row has no run id or the run wasn't found.
                var run = t.WorkflowRunId.HasValue && runs.TryGetValue(t.WorkflowRunId.Value, out var r) ? r : null;
                // Matches on SourceId only, ignoring revision, so with several revisions the first
                // enumerated wins.
                var handoffHint = handoffsBySource.Values.FirstOrDefault(h => h.SourceId == t.Id.ToString(CultureInfo.InvariantCulture));
                return MapPostParserTask(t, fact, run, handoffHint);
            })
            .ToList();
    }
}
