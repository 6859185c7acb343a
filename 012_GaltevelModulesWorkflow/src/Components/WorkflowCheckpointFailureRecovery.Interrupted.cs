/*
 * Runs in its own service scope and DbContext, reloads the run with its node executions, and
 * compares them with the guard snapshot, so a run that has changed since capture is left as it is.
 * Reads and saves ignore cancellation, so the failure mark is not dropped halfway.
 */
using Galtevel.Modules.Workflow.Abstractions.Models.Db;
using Galtevel.Modules.Workflow.Abstractions.Models.Domain.Constants;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Galtevel.Modules.Workflow.Components;

internal static partial class WorkflowCheckpointFailureRecovery
{
    /// <summary>
    /// Marks the stored run failed with <see cref="FailureMessage"/> when it still stands as the
    /// guard captured it; returns whether it did.
    /// </summary>
    internal static async Task<bool> MarkInterruptedAsync<TDbContext>(IServiceScopeFactory scopes, Guard durable)
        where TDbContext : DbContext
    {
        using var scope = scopes.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<TDbContext>();
        // Executions are included because the guard check needs their count and the newest entry.
        var run = await db.Set<WorkflowRunDbModel>().Include(r => r.NodeExecutions)
            .FirstOrDefaultAsync(r => r.Id == durable.Run.Id, CancellationToken.None);
        if (run == null) return false;
        // The highest Id is taken as the latest execution; with no executions this is null and
        // compares as Id 0 and Attempt 0.
        var last = run.NodeExecutions.MaxBy(n => n.Id);
        // Any difference means the run moved on since capture, e.g. guard NodeCount 3 with 4 rows
        // now, so nothing is written.
        if (run.Status != durable.Run.Status || run.NodeExecutions.Count != durable.NodeCount || (last?.Id ?? 0) != durable.LastNodeId
            || last?.Status != durable.LastNodeStatus || last?.NodeId != durable.LastNodeIdentity
            || (last?.Attempt ?? 0) != durable.LastNodeAttempt)
            return false;
        run.Status = WorkflowRunStatus.Failed;
        run.ErrorMessage = FailureMessage;
        run.CompletedAt = DateTime.Now;
        await db.SaveChangesAsync(CancellationToken.None);
        return true;
    }
}
