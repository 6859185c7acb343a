using System.Text.Json;
using Galtevel.Modules.PostParser.Models.Domain;
using Galtevel.Modules.Workflow.Abstractions.Models.Db;
using Galtevel.Modules.Workflow.Abstractions.Models.Domain.Constants;
using Galtevel.Modules.Workflow.Abstractions.Services;
using Galtevel.RenviRix.Business.Components.PostParser.Fetchers;
using Galtevel.RenviRix.Business.Components.PostParser.Models.Db;
using Microsoft.EntityFrameworkCore;

namespace Galtevel.RenviRix.Business.Components.PostParser.Workflow;

/// <summary>The parser task's workflow steps that run while the caller holds the task execution gate.</summary>
public class PostParserWorkflowService<TDbContext>(
    TDbContext db,
    IEnumerable<ISharedContentPurchaser> purchasers,
    IWorkflowRunResumer resumer) where TDbContext : DbContext
{
    /// <summary>
    /// Buys the confirmed locked blocks with the account the quote was made for, marks them bought
    /// in the task's content snapshot, and puts the paused run back in the queue to go on.
    /// </summary>
    public async Task PurchaseAndResumeUnderGateAsync(int taskId, int revision, int workflowRunId,
        List<string> lockUrls, decimal maxTotalCost, CancellationToken ct, string accountKeyHash)
    {
        var task = await db.Set<PostParserTaskDbModel>().SingleAsync(
            t => t.Id == taskId && t.Revision == revision && t.WorkflowRunId == workflowRunId, ct);
        var purchaser = purchasers.First(p => SharedContentPurchasePolicy.HashAccountKey(p.AccountKey) == accountKeyHash);
        var content = JsonSerializer.Deserialize<PostContent>(task.ContentSnapshotJson!, JsonSerializerOptions.Web)!;
        // Only unbought, priced locks of this snapshot are bought, and only within the confirmed cost.
        var prices = lockUrls.Select(url => content.Locks.FirstOrDefault(l => l.Url == url && !l.IsBought)?.Price).ToList();
        if (prices.Any(p => p is not > 0) || prices.Sum(p => p!.Value) > maxTotalCost)
        {
            throw new InvalidOperationException("The locks to buy are not the confirmed quote's.");
        }

        foreach (var url in lockUrls)
        {
            await purchaser.BuyAsync(url, ct);
        }

        content = content with
        {
            Locks = content.Locks.Select(l => lockUrls.Contains(l.Url) ? l with { IsBought = true } : l).ToList()
        };
        task.ContentSnapshotJson = JsonSerializer.Serialize(content, JsonSerializerOptions.Web);
        task.Revision++;
        var run = await db.Set<WorkflowRunDbModel>().SingleAsync(r => r.Id == workflowRunId, ct);
        run.Status = WorkflowRunStatus.Queued;
        await db.SaveChangesAsync(ct);
        await resumer.ResumeAsync(workflowRunId, ct);
    }
}
