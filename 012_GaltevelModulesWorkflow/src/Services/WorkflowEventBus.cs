/*
 * Publishing a trigger kind loads the enabled definitions of that kind and keeps those whose
 * filter matches. It queues one run for each, with its plan and payload, saves them together, then
 * runs them one at a time and returns their Ids.
 */
using System.Text.Json;
using Galtevel.Modules.Workflow.Abstractions.Components;
using Galtevel.Modules.Workflow.Abstractions.Models.Db;
using Galtevel.Modules.Workflow.Abstractions.Models.Domain.Constants;
using Galtevel.Modules.Workflow.Abstractions.Services;
using Galtevel.Modules.Workflow.Components;
using Galtevel.Modules.Workflow.Extensions;
using Microsoft.EntityFrameworkCore;

namespace Galtevel.Modules.Workflow.Services;

/// <summary>
/// Starts one run per enabled definition whose trigger matches the payload: the run freezes the
/// definition's plan with its parameters resolved, keeps the payload and its sources, and runs.
/// </summary>
public sealed class WorkflowEventBus<TDbContext>(TDbContext db, IWorkflowTriggerRegistry triggers, WorkflowRunner<TDbContext> runner)
    : IWorkflowEventBus where TDbContext : DbContext
{
    public async Task<IReadOnlyList<int>> PublishAsync(string triggerKind, object payload, CancellationToken ct = default)
    {
        // An unknown kind throws before any query runs.
        if (!triggers.TryGet(triggerKind, out var trigger))
            throw new ArgumentException($"Unknown trigger kind '{triggerKind}'.");
        var definitions = await db.Set<WorkflowDefinitionDbModel>().AsNoTracking()
            .Where(d => d.Enabled && d.TriggerKind == triggerKind).ToListAsync(ct);
        var runs = new List<WorkflowRunDbModel>();
        // Filter matching runs in memory, once per definition, against that definition's
        // TriggerFilterJson.
        foreach (var definition in definitions.Where(d => trigger.Matches(payload, d.TriggerFilterJson)))
        {
            // One activity query per matched definition.
            var activities = await db.Set<WorkflowActivityDbModel>().AsNoTracking()
                .Where(a => a.WorkflowDefinitionId == definition.Id).ToListAsync(ct);
            // The resolved plan is built now and stored with the run, so later edits to the
            // definition leave this stored plan unchanged.
            var plan = WorkflowInvocationResolver.Resolve(WorkflowRunPlans.Capture(WorkflowExtensions.ToDomainModel(definition, activities)));
            // The payload is serialized with trigger.PayloadType as its declared type, not with
            // its runtime type.
            var run = new WorkflowRunDbModel
            {
                WorkflowDefinitionId = definition.Id,
                Status = WorkflowRunStatus.Queued,
                TriggerSource = triggerKind,
                PayloadJson = JsonSerializer.Serialize(payload, trigger.PayloadType, WorkflowJson.Options),
                PlanSnapshotJson = WorkflowRunPlans.Serialize(plan),
                CreatedAt = DateTime.Now,
                Sources = WorkflowRunSourceDbModel.From(payload),
            };
            db.Add(run);
            runs.Add(run);
        }
        // One save for all runs assigns their Ids, which RunAsync needs; when nothing matches the
        // list stays empty and nothing runs.
        await db.SaveChangesAsync(ct);
        // Runs are awaited in order; if one throws, the later runs stay Queued and no Ids are
        // returned.
        foreach (var run in runs) await runner.RunAsync(run.Id, ct);
        return runs.Select(r => r.Id).ToList();
    }
}
