/*
 * Two services bring unfinished workflow runs back. WorkflowRunRehydrator sets every Running or
 * Queued run back to Queued in a single save and returns their ids. WorkflowRunResumer refuses a
 * run that already reached a final status and otherwise hands it to WorkflowRunner, which
 * continues from the run's saved step index.
 */
using Galtevel.Modules.Workflow.Abstractions.Models.Db;
using Galtevel.Modules.Workflow.Abstractions.Models.Domain.Constants;
using Galtevel.Modules.Workflow.Abstractions.Services;
using Microsoft.EntityFrameworkCore;

namespace Galtevel.Modules.Workflow.Services;

/// <summary>Finds the runs a stopped process left queued or running and puts them back in the queue.</summary>
public sealed class WorkflowRunRehydrator<TDbContext>(TDbContext db) where TDbContext : DbContext
{
    public async Task<IReadOnlyList<int>> RehydrateAsync(CancellationToken ct = default)
    {
        var runs = await db.Set<WorkflowRunDbModel>()
            .Where(r => r.Status == WorkflowRunStatus.Running || r.Status == WorkflowRunStatus.Queued)
            .ToListAsync(ct);
        // A Running run is reset as well, because nothing is still executing it. All changes are
        // committed together by the single save below.
        foreach (var run in runs) run.Status = WorkflowRunStatus.Queued;
        await db.SaveChangesAsync(ct);
        return runs.Select(r => r.Id).ToList();
    }
}

/// <summary>Runs an unfinished run on from the step it stopped at.</summary>
public sealed class WorkflowRunResumer<TDbContext>(TDbContext db, WorkflowRunner<TDbContext> runner) : IWorkflowRunResumer
    where TDbContext : DbContext
{
    public async Task ResumeAsync(int runId, CancellationToken ct = default)
    {
        // The run is read without tracking because it is only checked here. WorkflowRunner loads
        // its own tracked copy.
        var run = await db.Set<WorkflowRunDbModel>().AsNoTracking().FirstOrDefaultAsync(r => r.Id == runId, ct)
                  ?? throw new KeyNotFoundException($"Workflow run #{runId} not found.");
        // Any status outside these four, including Queued and Running, goes on to the runner.
        if (run.Status is WorkflowRunStatus.Completed or WorkflowRunStatus.Failed or WorkflowRunStatus.Canceled or WorkflowRunStatus.TimedOut)
            throw new InvalidOperationException($"Workflow run #{runId} has already finished.");
        await runner.RunAsync(runId, ct);
    }
}
