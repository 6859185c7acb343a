/*
 * Snapshots a workflow run and its newest node execution, then attempts the final save on the
 * caller's context. Capture builds the Guard snapshot, which SaveFinalAsync needs as input. If the
 * save fails with a disposal error, the snapshot goes to MarkInterruptedAsync and the outcome is
 * logged. The original exception is always rethrown.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Galtevel.Modules.Workflow.Abstractions.Models.Db;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Galtevel.Modules.Workflow.Components;

/// <summary>Explicit terminal transition for a conclusively unconfirmed final DB checkpoint.</summary>
internal static partial class WorkflowCheckpointFailureRecovery
{
    internal const string FailureMessage =
        "Workflow checkpoint could not be saved. Execution stopped; review the last saved step before retrying.";

    internal static Guard Capture(WorkflowRunDbModel run)
    {
        // The highest Id counts as the newest node; with no nodes MaxBy yields null and every Last
        // field falls back to 0, null or false.
        var last = run.NodeExecutions.MaxBy(n => n.Id);
        // The stored run copy drops its collections, while NodeCount keeps the original count.
        return new Guard(run with { Sources = [], NodeExecutions = [] }, run.NodeExecutions.Count,
            last?.Id ?? 0, last?.Status, last?.OutputsJson, last?.CompletedAt, last?.OutputsTruncated ?? false,
            last?.NodeId, last?.Kind, last?.Attempt ?? 0, last?.StartedAt);
    }

    internal sealed record Guard(
        WorkflowRunDbModel Run, int NodeCount, long LastNodeId, string? LastNodeStatus, string? LastNodeOutputs,
        DateTime? LastNodeCompletedAt, bool LastNodeOutputsTruncated, string? LastNodeIdentity, string? LastNodeKind,
        int LastNodeAttempt, DateTime? LastNodeStartedAt);

    private static bool IsDisposed(Exception error)
    {
        // Recurses through InnerException, so a disposal exception wrapped at any depth still
        // matches.
        return error is ObjectDisposedException || error.InnerException is { } inner && IsDisposed(inner);
    }

    internal static async Task SaveFinalAsync<TDbContext>(TDbContext original, IServiceScopeFactory scopes,
        Guard durable, ILogger logger) where TDbContext : DbContext
    {
        try
        {
            // Save errors other than disposal pass through unhandled.
            await original.SaveChangesAsync(CancellationToken.None);
        }
        catch (Exception e) when (IsDisposed(e))
        {
            // Failures here are logged and swallowed so they never replace the original exception.
            try
            {
                var repaired = await MarkInterruptedAsync<TDbContext>(scopes, durable);
                logger.LogWarning("Workflow run {RunId} final checkpoint failed; unchanged durable run marked interrupted: {Repaired}",
                    durable.Run.Id, repaired);
            }
            catch (Exception se)
            {
                logger.LogWarning("Workflow run {RunId} checkpoint failure status could not be recorded ({ErrorType})",
                    durable.Run.Id, se.GetType().Name);
            }
            // A bare throw rethrows the original exception.
            throw;
        }
    }
}
