/*
 * Executes a run's stored plan step by step and records one node execution row per step. The
 * trigger's items are extracted from the payload once, and every activity then processes each of
 * them in turn. Progress is saved before and after each step, so a later resume restarts at
 * CurrentStepIndex. Cancellation and errors only decide the final status, which is written through
 * WorkflowCheckpointFailureRecovery from a snapshot taken before the final transition.
 */
using System.Text.Json;
using Galtevel.Modules.Workflow.Abstractions.Components;
using Galtevel.Modules.Workflow.Abstractions.Models.Db;
using Galtevel.Modules.Workflow.Abstractions.Models.Domain.Constants;
using Galtevel.Modules.Workflow.Components;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Galtevel.Modules.Workflow.Services;

/// <summary>
/// Runs a stored run's frozen plan from its current step: each activity processes the items the
/// trigger extracted from the run's payload, one node execution row per step.
/// </summary>
public sealed class WorkflowRunner<TDbContext>(
    TDbContext db,
    IWorkflowActivityRegistry activities,
    IWorkflowTriggerRegistry triggers,
    IServiceProvider services,
    IServiceScopeFactory scopes,
    ILogger<WorkflowRunner<TDbContext>> logger)
    where TDbContext : DbContext
{
    public async Task RunAsync(int runId, CancellationToken ct = default)
    {
        // NodeExecutions are loaded so that the closing loop can also find unfinished rows left by
        // earlier attempts.
        var run = await db.Set<WorkflowRunDbModel>().Include(r => r.NodeExecutions).FirstOrDefaultAsync(r => r.Id == runId, ct)
                  ?? throw new KeyNotFoundException($"Workflow run #{runId} not found.");
        var definition = await WorkflowRunPlans.LoadAsync(db, run, ct);
        // Items are extracted once and shared by all steps, so every activity sees the same item
        // list.
        var items = ExtractItems(definition.TriggerKind, run.PayloadJson);
        run.Status = WorkflowRunStatus.Running;
        // The ??= keeps the first start time across resumes. AttemptCount grows on every call and
        // is stamped on each execution row.
        run.StartedAt ??= DateTime.Now;
        run.AttemptCount++;
        // Running is persisted before any activity does work.
        await db.SaveChangesAsync(ct);
        var status = WorkflowRunStatus.Completed;
        string? error = null;
        try
        {
            // A resumed run restarts the interrupted step from its first item and adds a new
            // execution row with the new attempt number.
            for (var step = run.CurrentStepIndex ?? 0; step < definition.Activities.Count; step++)
            {
                var node = definition.Activities[step];
                if (!activities.TryGet(node.Kind, out var activity))
                    throw new InvalidOperationException($"Activity kind '{node.Kind}' is not registered.");
                // The step index is saved together with the new execution row at the next save, so
                // a restart picks up this step.
                run.CurrentStepIndex = step;
                var execution = new WorkflowNodeExecutionDbModel
                {
                    WorkflowRunId = run.Id, NodeId = node.NodeId ?? node.Kind, StepIndex = step, Kind = node.Kind,
                    Attempt = run.AttemptCount, StartedAt = DateTime.Now
                };
                run.NodeExecutions.Add(execution);
                await db.SaveChangesAsync(ct);
                // The activity receives the kinds and configs of the steps after it.
                var following = definition.Activities.Skip(step + 1).Select(a => new WorkflowPlannedActivity(a.Kind, a.ConfigJson)).ToList();
                var context = new WorkflowExecutionContext(services, node.ConfigJson, following);
                foreach (var item in items)
                {
                    try
                    {
                        await activity.ProcessItemAsync(context, item, ct);
                    }
                    catch (Exception e) when (e is not OperationCanceledException && node.OnItemError == WorkflowActivityErrorBehavior.SkipItem)
                    {
                        logger.LogWarning(e, "Workflow run {RunId} step {Step} skipped an item", run.Id, step);
                    }
                }
                execution.Status = "completed";
                execution.CompletedAt = DateTime.Now;
                await db.SaveChangesAsync(ct);
            }
        }
        catch (OperationCanceledException)
        {
            status = WorkflowRunStatus.Canceled;
        }
        catch (Exception e)
        {
            logger.LogError(e, "Workflow run {RunId} failed", run.Id);
            status = WorkflowRunStatus.Failed;
            error = e.Message;
        }
        // The guard holds the run as last saved, before the final transition below.
        var durable = WorkflowCheckpointFailureRecovery.Capture(run);
        run.Status = status;
        run.ErrorMessage = error;
        run.CompletedAt = DateTime.Now;
        // The only rows without CompletedAt are those a cancel or failure interrupted, from this
        // attempt or an earlier one. They take the run's final outcome.
        foreach (var execution in run.NodeExecutions.Where(n => n.CompletedAt == null))
        {
            execution.Status = run.Status == WorkflowRunStatus.Canceled ? "canceled" : "failed";
            execution.CompletedAt = run.CompletedAt;
        }
        await WorkflowCheckpointFailureRecovery.SaveFinalAsync(db, scopes, durable, logger);
    }

    private IReadOnlyList<object> ExtractItems(string triggerKind, string? payloadJson)
    {
        // Without a payload, or when the trigger kind has no registry entry, the list is empty and
        // every step processes no items.
        if (payloadJson == null || !triggers.TryGet(triggerKind, out var trigger)) return [];
        var payload = JsonSerializer.Deserialize(payloadJson, trigger.PayloadType, WorkflowJson.Options);
        return payload == null ? [] : trigger.ExtractItems(payload);
    }
}
