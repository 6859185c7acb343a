/*
 * Turns selected parser page facts into task results by loading the matching non-deleted parser
 * task rows, their workflow runs and their acquisition handoffs in untracked queries, then joining
 * them in memory. Each task's status, error message and completion time come from its workflow
 * run, and its undelivered products from its handoff. Output follows ascending task Id, not input
 * order, and facts with no live task row are dropped.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Galtevel.RenviRix.Business.Components.PostParser.Models.Db;
using Galtevel.RenviRix.Business.Components.PostParser.Models.Domain;
using Galtevel.RenviRix.Business.Extensions;
using Galtevel.Modules.Acquisition.Abstractions.Models;
using Galtevel.Modules.Workflow.Abstractions.Models.Db;
using Galtevel.Modules.Workflow.Abstractions.Models.Domain.Constants;
using Microsoft.EntityFrameworkCore;

namespace Galtevel.RenviRix.Business.Components.PostParser.Services;

public partial class PostParserTaskService<TDbContext> : IPostParserTaskService
    where TDbContext : DbContext
{
    private async Task<List<PostParserTask>> BuildTasks(List<ParserPageFact> selected, CancellationToken ct = default)
    {
        // An empty selection returns an empty list before any query runs.
        if (selected.Count == 0) return [];

        var idList = selected.Select(f => f.Id).ToList();
        // 工作流业务关联：取业务状态（success/error）与 ErrorMessage。
        var tasks = await ParserTasks
            .AsNoTracking()
            .Where(t => idList.Contains(t.Id) && !t.IsDeleted)
            .OrderBy(t => t.Id)
            .ToListAsync(ct);
        var runIds = tasks
            .Where(t => t.WorkflowRunId.HasValue)
            .Select(t => t.WorkflowRunId!.Value)
            .ToList();
        var runs = await dbContext.Set<WorkflowRunDbModel>()
            .AsNoTracking()
            .Where(r => runIds.Contains(r.Id))
            .Select(r => new {r.Id, r.Status, r.ErrorMessage, r.CompletedAt})
            .ToDictionaryAsync(r => r.Id, ct);
        // Ids are formatted with the invariant culture so this text matches the keys built in the
        // per-task lookup below.
        var sourceIds = idList.Select(i => i.ToString(CultureInfo.InvariantCulture)).ToList();
        // Keys are source id and revision pairs, and a duplicate pair makes ToDictionary throw.
        var handoffsBySource = (await dbContext.Set<Galtevel.Modules.Acquisition.Abstractions.Models.Db.AcquisitionHandoffDbModel>()
            .AsNoTracking()
            .Where(h => h.SourceModule == "postParser" &&
                        h.SourceKind == "task" &&
                        sourceIds.Contains(h.SourceId))
            .ToListAsync(ct))
            .ToDictionary(h => (h.SourceId, h.SourceRevision));

        return tasks.Select(t =>
        {
            var fact = selected.First(f => f.Id == t.Id);
            var run = t.WorkflowRunId.HasValue && runs.TryGetValue(t.WorkflowRunId.Value, out var r) ? r : null;
            // Only a run in Failed state gives Error. A task with no run id, or whose run row is
            // not found, counts as Success with a null message and completion time.
            var status = run?.Status == WorkflowRunStatus.Failed ? TaskStatus.Error : TaskStatus.Success;
            // Handoffs are keyed by the task Id.
            handoffsBySource.TryGetValue((t.Id.ToString(CultureInfo.InvariantCulture),
                "workflow-run"), out var handoff);
            return fact.Page.ToTask(status, run?.ErrorMessage, UndeliveredProducts(handoff), run?.CompletedAt);
        }).ToList();
    }
}
