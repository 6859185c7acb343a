/*
 * Loads parser page facts for one task, or for all tasks when the id is 0, with a raw SQL query,
 * then completes each row in memory from live task handlers, saved JSON evidence and purchase
 * options. Each fact goes through a fixed order of steps: reconcile its status, derive HasError,
 * narrow the locks, pick a group, add attention reasons or a stage, then decide Startable. The
 * order matters because HasError and HasLocks feed the group classification, and the group decides
 * whether reasons and stage are filled in.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Galtevel.Abstractions.Models.Domain.Constants;
using Galtevel.RenviRix.Business.Components.PostParser.Models.Domain;
using Galtevel.Modules.PostParser.Models.Domain;
using Galtevel.Modules.Workflow.Abstractions.Models.Domain;
using Galtevel.Modules.Workflow.Abstractions.Models.Domain.Constants;
using Microsoft.EntityFrameworkCore;

namespace Galtevel.RenviRix.Business.Components.PostParser.Services
{
    public partial class PostParserTaskService<TDbContext> : IPostParserTaskService where TDbContext : DbContext
    {
        private async Task<List<ParserPageFact>> QueryTaskFacts(string keyword, int taskId, CancellationToken ct)
        {
            // The two bounds select an id range: taskId 0 becomes int.MinValue to int.MaxValue,
            // which matches every task, while taskId 42 becomes 42 to 42.
            var facts = await db.Database
                .SqlQueryRaw<ParserPageFact>(FactsSql,
                    keyword,
                    "The parsing workflow run no longer exists. Parse this task again.",
                    taskId == 0 ? int.MinValue : taskId,
                    taskId == 0 ? int.MaxValue : taskId)
                .ToListAsync(ct);
            // With no rows, the handler dictionary is never built.
            if (facts.Count == 0)
            {
                return facts;
            }

            // Handler ids must be unique, because ToDictionary throws on a duplicate key.
            var runHandlers = tasks.Tasks.ToDictionary(t => t.Id);
            foreach (var fact in facts)
            {
                // A fact without a run id gets no handler, so handlerStatus stays null and only
                // the saved facts decide.
                var liveHandler = fact.WorkflowRunId is { } runId
                    ? runHandlers.GetValueOrDefault($"workflow.run.{runId}")
                    : null;
                var handlerStatus = liveHandler?.Task.Status;

                if (fact.WorkflowStatus == WorkflowRunStatus.Queued &&
                    liveHandler != null && !liveHandler.HasAttachedExecution &&
                    handlerStatus is BTaskStatus.Completed or BTaskStatus.Cancelled)
                {
                    // A completed projection is not allowed to mint a completed Workflow
                    // run. Cancelled preserves its own meaning.
                    fact.WorkflowStatus = handlerStatus == BTaskStatus.Cancelled
                        ? WorkflowRunStatus.Canceled
                        : WorkflowRunStatus.Failed;
                    fact.ReconciledTerminalHandler = true;
                }

                // Failed and Canceled always count as errors. Completed or Paused count only while
                // still pending, and active states never do. Any other status falls back to saved
                // evidence: StoredError true, MissingRunError true and SavedComplete true gives
                // false.
                fact.HasError = fact.WorkflowStatus switch
                {
                    WorkflowRunStatus.Failed or
                    WorkflowRunStatus.Canceled => true,
                    WorkflowRunStatus.Completed or
                    WorkflowRunStatus.Paused => fact.IsPending,
                    WorkflowRunStatus.Queued or
                    WorkflowRunStatus.Running or
                    WorkflowRunStatus.Cancelling => false,
                    _ => fact.StoredError && (!fact.MissingRunError || !fact.SavedComplete) ||
                         fact.WorkflowRunId is not null && !fact.SavedComplete,
                };

                // Saved evidence is deserialized once. These small payloads are needed for both
                // the row group and the reason projection.
                var locks = ParseLightJson<List<PostContentLock>>(fact.LockJson) ?? [];
                // Stays null when the projection is missing, has a different fingerprint or has no
                // ids; HasLocks then keeps its queried value.
                List<PostContentLock>? blockingLocks = null;
                var readinessProjection = ParseLightJson<PostParserReadinessProjection>(fact.ReadinessProjectionJson);
                if (readinessProjection != null &&
                    !string.IsNullOrWhiteSpace(fact.ReadinessFingerprint) &&
                    readinessProjection.Fingerprint == fact.ReadinessFingerprint &&
                    readinessProjection.BlockingBlockIds != null)
                {
                    var ids = readinessProjection.BlockingBlockIds.ToHashSet(StringComparer.Ordinal);
                    // Bought locks never block, and a lock with a blank BlockId always does. With
                    // ids {"b1"}, unbought locks b1, b2 and a blank one, plus a bought b1, two
                    // locks block.
                    blockingLocks = locks
                        .Where(l => !l.IsBought && (string.IsNullOrWhiteSpace(l.BlockId) || ids.Contains(l.BlockId)))
                        .ToList();
                    fact.HasLocks = blockingLocks.Count > 0;
                }

                // A live handler decides the visible execution group; otherwise the saved facts do.
                fact.Group = handlerStatus switch
                {
                    BTaskStatus.Queued => "queued",
                    BTaskStatus.Paused => "paused",
                    BTaskStatus.Running or BTaskStatus.Pausing or BTaskStatus.Stopping or BTaskStatus.Cancelling => "running",
                    _ => PostParserTaskSummary.Classify(fact.WorkflowRunId, fact.WorkflowStatus, fact.ParsingState, fact.HasError || fact.TargetError, fact.HasLocks || fact.DownloadIncomplete, fact.HasResources, fact.AllTargetsHaveData),
                };
                // Reasons are built only for the attention group. blockingLocks may still be null
                // here when the projection could not be trusted.
                if (fact.Group == "attention")
                {
                    var lockList = locks;
                    var downloadFailures = ParseLightJson<List<string>>(fact.AvailabilityEvidenceJson);
                    var availability = new PostContent
                    {
                        Locks = lockList,
                        Balance = fact.Balance,
                        SourceHint = fact.ContentSourceHint,
                        SourceUrl = fact.ContentSourceUrl,
                    };
                    fact.AttentionReasons = PostParserAttentionReasons.Create(
                        fact.ParsingState,
                        fact.DownloadIncomplete,
                        availability,
                        fact.AvailabilityStatus,
                        downloadFailures,
                        (decimal)purchaseOptions.Value.AutoBuyThreshold,
                        (decimal)purchaseOptions.Value.MinimumRemainingCoins,
                        blockingLocks);
                }
                if (fact.Group == "running")
                {
                    // Only a stage listed in RunningStages is shown. A missing handler,
                    // non-progress data or an unlisted stage all fall back to "running".
                    var stage = (liveHandler?.Task.Data as WorkflowTaskProgress)?.Stage;
                    fact.Stage = stage != null && RunningStages.Contains(stage) ? stage : "running";
                }

                // Startability is a server-side predicate—the frontend must not reimplement
                // status round-trips before offering the action.
                var notExecuting = liveHandler?.HasAttachedExecution != true &&
                                   handlerStatus != BTaskStatus.Resuming &&
                                   !(handlerStatus?.IsActiveOrPending() ?? false);
                // The saved workflow status is checked only after the live handler shows no
                // execution, so a saved Running, Paused or Cancelling run still blocks a restart.
                if (notExecuting)
                {
                    notExecuting = fact.WorkflowStatus is not (WorkflowRunStatus.Running or WorkflowRunStatus.Paused or WorkflowRunStatus.Cancelling);
                }

                // A task is startable only when it has something to redo: an incomplete save or an
                // error. It also needs a run id, an error or pending work. SavedComplete true with
                // no error is never startable.
                fact.Startable = notExecuting &&
                                 (!fact.SavedComplete || fact.HasError) &&
                                 (fact.WorkflowRunId is not null || fact.HasError || fact.IsPending);
            }

            return facts;
        }
    }
}
