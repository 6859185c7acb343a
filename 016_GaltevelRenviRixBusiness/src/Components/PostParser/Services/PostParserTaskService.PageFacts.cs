/*
 * Loads per-task page facts with one raw SQL query, then corrects each row in memory against the
 * live background task list. Each row's handler is looked up under the key workflow.run.{id}. From
 * it and the stored data the code derives the error flag, lock state, display group, attention
 * reasons, running stage and whether the task may be started. Rows are changed in place and
 * returned in query order.
 */
using Galtevel.Abstractions.Components.Tasks;
using Galtevel.Abstractions.Services;
using Galtevel.Abstractions.Models.Domain.Constants;
using Galtevel.RenviRix.Business.Components.Configurations.Models.Domain;
using Galtevel.RenviRix.Business.Components.PostParser.Models.Domain;
using Microsoft.EntityFrameworkCore;
using Galtevel.Modules.PostParser.Models.Domain;
using Galtevel.Modules.Workflow.Abstractions.Models.Domain;
using Galtevel.Modules.Workflow.Abstractions.Models.Domain.Constants;
namespace Galtevel.RenviRix.Business.Components.PostParser.Services;

public partial class PostParserTaskService<TDbContext> : IPostParserTaskService where TDbContext : DbContext
{
    private async Task<List<ParserPageFact>> ParserPageFacts(
        string? keyword,
        int taskId,
        CancellationToken ct)
    {
        // A taskId of 0 sends the bounds int.MinValue and int.MaxValue, and any other id sends
        // itself twice, so 42 gives 42 and 42.
        var rows = await dbContext.Database.SqlQueryRaw<ParserPageFact>(
            FactsSql,
            keyword, "The parsing workflow run no longer exists. Parse this task again.",
            taskId == 0 ? int.MinValue : taskId, taskId == 0 ? int.MaxValue : taskId).ToListAsync(ct);
        if (rows.Count == 0) return rows;
        // Handlers are indexed by Id once per call, and ToDictionary throws if two tasks share an
        // Id.
        var handlers = backgroundTaskService.Tasks.ToDictionary(task => task.Id);
        foreach (var row in rows)
        {
            var handler = row.WorkflowRunId is { } workflowRunId
                ? handlers.GetValueOrDefault($"workflow.run.{workflowRunId}")
                : null;
            var handlerStatus = handler?.Task.Status;
            // A Running row is rewritten only when its handler ended in Error or Cancelled and has
            // no attached execution. A missing handler leaves handlerStatus null, so the stored
            // status stays.
            if (row.WorkflowStatus == WorkflowRunStatus.Running
                && handler?.HasAttachedExecution != true
                && handlerStatus is BTaskStatus.Error or BTaskStatus.Cancelled)
            {
                row.WorkflowStatus = handlerStatus is BTaskStatus.Cancelled
                    ? WorkflowRunStatus.Canceled
                    : WorkflowRunStatus.Failed;
                row.ReconciledTerminalHandler = true;
            }
            // For any other status, a stored error counts unless it only reports a missing run on
            // a saved-complete row. For example, StoredError, MissingRunError and SavedComplete
            // all true with no run id gives false.
            row.HasError = row.WorkflowStatus switch
            {
                WorkflowRunStatus.Failed or WorkflowRunStatus.Canceled or WorkflowRunStatus.TimedOut => true,
                WorkflowRunStatus.Completed => row.IsPending,
                WorkflowRunStatus.Running or WorkflowRunStatus.Queued or WorkflowRunStatus.Paused => false,
                _ => (row.StoredError && !(row.MissingRunError && row.SavedComplete))
                    || (row.WorkflowRunId is not null && !row.SavedComplete)
            };

            var locks = ParseLightJson<List<PostContentLock>>(row.LockJson) ?? [];
            IReadOnlyList<PostContentLock>? actionable = null;
            // HasLocks is recomputed only when the stored readiness projection carries the row's
            // current fingerprint. Otherwise the queried value stays and actionable remains null.
            if (!string.IsNullOrWhiteSpace(row.ReadinessFingerprint)
                && ParseLightJson<PostParserReadinessProjection>(row.ReadinessProjectionJson) is { } readiness
                && readiness.Fingerprint == row.ReadinessFingerprint && readiness.BlockingBlockIds is not null)
            {
                var blockIds = readiness.BlockingBlockIds.ToHashSet(StringComparer.Ordinal);
                // A lock counts when it is not bought and either has no block id or its block id
                // is in the blocking set, compared ordinally.
                actionable = locks.Where(l => !l.IsBought && (string.IsNullOrWhiteSpace(l.BlockId)
                    || blockIds.Contains(l.BlockId!)))
                    .ToList();
                row.HasLocks = actionable.Count > 0;
            }
            var handlerStatusText = handlerStatus switch
            {
                BTaskStatus.Queued => "queued",
                BTaskStatus.Paused => "paused",
                BTaskStatus.Running or BTaskStatus.WaitingForConcurrency or BTaskStatus.Pausing or BTaskStatus.Stopping => "running",
                _ => null
            };
            // A live handler status of queued, paused or running overrides the classification
            // built from stored data.
            row.Group = handlerStatusText ?? PostParserTaskSummary.Classify(row.WorkflowRunId, row.WorkflowStatus, row.ParsingState,
                row.HasError || row.TargetError, row.HasLocks || row.DownloadIncomplete, row.HasResources, row.AllTargetsHaveData);
        if (row.Group == "attention")
        {
            var currentLocks = locks;
            var evidence = ParseLightJson<List<string>>(row.AvailabilityEvidenceJson);
            // The option thresholds are converted to decimal, and actionable is null when
            // readiness was not checked.
            row.AttentionReasons = PostParserAttentionReasons.Create(row.ParsingState, row.DownloadIncomplete,
                new PostContent { Locks = currentLocks, Balance = row.Balance, SourceHint = row.ContentSourceHint, SourceUrl = row.ContentSourceUrl },
                row.AvailabilityStatus, evidence, (decimal)soulPlusOptions.Value.AutoBuyThreshold,
                (decimal)soulPlusOptions.Value.MinimumRemainingCoins, actionable);
        }
        if (row.Group == "running")
        {
            var progress = handler?.Task.Data as Galtevel.Modules.Workflow.Abstractions.Models.Domain.WorkflowTaskProgress;
            // The stage falls back to "running" when the handler has no progress or reports a
            // stage outside RunningStages.
            row.Stage = progress?.Stage is { } persisted && RunningStages.Contains(persisted) ? persisted : "running";
        }
        // Any sign of a live or pending execution, from the handler or from the stored run status,
        // blocks starting.
        var lastExecution = handler?.HasAttachedExecution == true || handlerStatus is BTaskStatus.WaitingForDependencies || handlerStatus?.IsActiveOrPending() == true
            || row.WorkflowStatus is WorkflowRunStatus.Queued or WorkflowRunStatus.Running or WorkflowRunStatus.Paused;
        // For example, SavedComplete true with no error and no live execution gives true. A row
        // without a run id instead needs IsPending and no error.
        row.Startable = !lastExecution && ((row.SavedComplete && !row.HasError) || (row.WorkflowRunId is null && !row.HasError && row.IsPending));
        }
        return rows;
    }
}
