/*
 * Confirms content-review and deletion selections and serves task search, lookup and failed-task
 * selection. Each confirmation validates its input, turns the request GUID into a request ID, and
 * hashes a canonical JSON form of the scope and sorted selection. It then takes the shared gate
 * semaphore and hands each task to a workflow "UnderGate" method, tallying the outcomes it gets
 * back. Read paths load filtered facts through ReadFacts, then ReadTasks joins those facts to
 * their workflow runs and node executions.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Galtevel.RenviRix.Business.Components.PostParser.Models.Db;
using Galtevel.RenviRix.Business.Components.PostParser.Models.Domain;
using Galtevel.RenviRix.Business.Components.PostParser.Workflow;
using Galtevel.RenviRix.Business.Components.PostParser.WorkflowComponents.Run;
using Galtevel.Modules.Workflow.Abstractions.Components;
using Galtevel.Modules.Workflow.Abstractions.Models.Db;
using Galtevel.Modules.Workflow.Abstractions.Models.Domain;
using Microsoft.Extensions.Logging;

namespace Galtevel.RenviRix.Business.Components.PostParser.Services;

public partial class PostParserTaskService<TDbContext> : IPostParserTaskService
    where TDbContext : DbContext
{
    public async Task<PostParserContentReviewResult> ConfirmContentReview(
        ConfirmPostParserContentReviewInput input,
        CancellationToken ct = default)
    {
        var scope = ValidateReviewScope(input.Scope);
        // Rejects the whole request if the request ID is not a GUID or the task list is null,
        // empty or above 10,000. It also rejects any task with a nonpositive ID or run ID, or a
        // negative revision or decision version. The same applies to fingerprints or quote hashes
        // that are not exactly 64 characters, and to targets that are null, over 256, blank or
        // repeated by ordinal TargetId. Duplicate task IDs are rejected too.
        if (!Guid.TryParse(input.RequestId, out var requestGuid) || input.Tasks == null ||
            input.Tasks.Count is > 10_000 or 0 ||
            input.Tasks.Any(t => t == null || t.TaskId <= 0 || t.Revision < 0 || t.WorkflowRunId <= 0 ||
                                 t.ContentFingerprint?.Length != 64 || t.QuoteHash?.Length != 64 ||
                                 t.DecisionVersion < 0 || t.Targets == null || t.Targets.Count > 256 ||
                                 t.Targets.Any(a => a == null || string.IsNullOrWhiteSpace(a.TargetId) ||
                                                    string.IsNullOrWhiteSpace(a.Action)) ||
                                 t.Targets.Select(x => x.TargetId).Distinct(StringComparer.Ordinal).Count() != t.Targets.Count) ||
            input.Tasks.Select(t => t.TaskId).Distinct().Count() != input.Tasks.Count)
        {
            throw new ArgumentException("Provide a bounded, unique selection from the content review preview and a request ID.");
        }

        // The "N" format gives 32 hex digits with no hyphens, so a GUID sent in any accepted
        // textual form yields the same request ID.
        var requestId = requestGuid.ToString("N");
        // Tasks are sorted by TaskId and targets by TargetId before serializing, so the same
        // selection in a different order hashes the same. Changing any listed field changes the
        // hash.
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new
        {
            scope,
            tasks = input.Tasks.OrderBy(t => t.TaskId).Select(t => new
            {
                t.TaskId, t.Revision, t.WorkflowRunId, t.DecisionVersion, t.ContentFingerprint, t.QuoteHash,
                targets = t.Targets.OrderBy(a => a.TargetId)
            })
        }, WorkflowJson.Options))));
        var result = new PostParserContentReviewResult { RequestId = requestId, RequestedCount = input.Tasks.Count };
        // The gate serializes confirmations, and the finally block releases it even when
        // validation inside throws or the call is cancelled.
        await gate.Semaphore.WaitAsync(ct);
        try
        {
            // Stops reuse of a request ID for another selection. The SQL Contains only narrows
            // rows by raw text, and the exact RequestId comparison happens after the JSON is
            // parsed. A matching ID with a different hash throws before any task is touched.
            if ((await ParserTasks.AsNoTracking().Where(t => t.ContentReadinessJson != null && t.ContentReadinessJson.Contains(requestId))
                    .Select(t => t.ContentReadinessJson).ToListAsync(ct))
                .SelectMany(s => PostParserContentReadinessState.Read(s).Reviews)
                .Any(r => r.RequestId == requestId && r.RequestHash != hash))
            {
                throw new InvalidOperationException("POST_CONTENT_REVIEW_REQUEST_CHANGED: Use a new request ID for a different review selection.");
            }

            foreach (var requested in input.Tasks)
            {
                // Cancellation is checked per task, and OperationCanceledException is excluded
                // from the catch below, so it escapes the loop.
                ct.ThrowIfCancellationRequested();
                var row = await ParserTasks.AsNoTracking().SingleOrDefaultAsync(t => t.Id == requested.TaskId, ct);
                // A receipt already stored for this request ID makes the call a replay. Its
                // recorded outcome is reported instead of confirming again, except that "prepared"
                // is reported as "failed".
                var receipt = PostParserContentReadinessState.Read(row?.ContentReadinessJson).Reviews.LastOrDefault(r => r.RequestId == requestId);
                if (receipt != null)
                {
                    result.Items.Add(new PostParserContentReviewOutcome(requested.TaskId,
                        receipt.ConfirmationOutcome == "prepared" ? "failed" : receipt.ConfirmationOutcome,
                        receipt.WorkflowRunId, receipt.Id, receipt.Problem));
                    continue;
                }

                // No problem only when the row exists, is not deleted and still has the requested
                // revision and run ID. For example, a stored revision 4 against a requested 3
                // gives "snapshotChanged", while a missing row gives "missingOrDeleted".
                var problem = row is { IsDeleted: false } && row.Revision == requested.Revision &&
                              row.WorkflowRunId == requested.WorkflowRunId
                    ? null
                    : row == null || row.IsDeleted ? "missingOrDeleted" : "snapshotChanged";
                if (problem == null)
                {
                    // Re-reads this single task's facts under the scope keyword. A task that has
                    // vanished from the facts or no longer fits the review scope is skipped as
                    // "scopeChanged".
                    var selected = (await ReadFacts(scope.Keyword, ct, requested.TaskId)).SingleOrDefault();
                    if (selected == null || !MatchesReviewScope(selected, scope)) problem = "scopeChanged";
                }

                if (problem != null)
                {
                    result.Items.Add(new PostParserContentReviewOutcome(requested.TaskId, "skipped", requested.WorkflowRunId, null, problem));
                    continue;
                }

                // The run is loaded tracked together with its node executions and may be null. The
                // workflow method receives it as is.
                var run = await db.Set<WorkflowRunDbModel>().Include(r => r.NodeExecutions)
                    .SingleOrDefaultAsync(r => r.Id == requested.WorkflowRunId, ct);
                try
                {
                    result.Items.Add(await workflow.ConfirmContentReviewUnderGateAsync(row!, run, scope, requested, requestId, hash, ct));
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    // Any non-cancellation failure becomes a "failed"/"queueFailed" item for this
                    // task only. Clearing the change tracker drops entities left by the failed
                    // attempt so they are not saved with a later task.
                    logger.LogWarning(ex, "Content review could not be accepted for task {TaskId}.", requested.TaskId);
                    db.ChangeTracker.Clear();
                    result.Items.Add(new PostParserContentReviewOutcome(requested.TaskId, "failed", requested.WorkflowRunId, null, "queueFailed"));
                }
            }
        }
        finally { gate.Semaphore.Release(); }

        // Counts are derived from the items by exact status string; an item with any other status
        // is in none of the four counts.
        result.QueuedCount = result.Items.Count(i => i.Status == "queued");
        result.UnchangedCount = result.Items.Count(i => i.Status == "unchanged");
        result.SkippedCount = result.Items.Count(i => i.Status == "skipped");
        result.FailedCount = result.Items.Count(i => i.Status == "failed");
        return result;
    }

    /// <summary>
    /// Returns every task matching the normalized filter with its revision and run ID, for use as a
    /// deletion selection. More than 10,000 matches throws instead of returning a partial list.
    /// </summary>
    public async Task<PostParserTaskDeletionPreview> PreviewDeletion(
        PostParserTaskFilterScope scope,
        CancellationToken ct = default)
    {
        var normalized = ValidateFilterScope(scope);
        var selected = (await ReadFacts(normalized.Keyword, ct)).Where(f => MatchesScope(f, normalized)).ToList();
        if (selected.Count > 10_000) throw new ArgumentException("Narrow the deletion filter to at most 10000 tasks.");
        return new PostParserTaskDeletionPreview
        {
            Scope = normalized, Count = selected.Count,
            Tasks = selected.Select(f => new PostParserTaskDeletionSelection
            {
                TaskId = f.Id, Revision = f.Revision, WorkflowRunId = f.WorkflowRunId
            }).ToList()
        };
    }

    public async Task<PostParserTaskDeletionResult> ConfirmDeletion(
        ConfirmPostParserTaskDeletionInput input,
        CancellationToken ct = default)
    {
        var scope = ValidateFilterScope(input.Scope);
        // Allows 1 to 200 unique tasks, each with nonpositive IDs rejected and at most 5,000
        // execution IDs summed over its groups. Null groups count as zero toward that sum.
        if (!Guid.TryParse(input.RequestId, out var requestGuid) || input.Tasks == null || input.Tasks.Count == 0 ||
            input.Tasks.Count > 200 || input.Tasks.Select(t => t.TaskId).Distinct().Count() != input.Tasks.Count ||
            input.Tasks.Any(t => t == null || t.TaskId <= 0 || t.Revision < 0 || t.WorkflowRunId <= 0 ||
                                 t.ExecutionIds == null || t.ExecutionIds.Sum(g => g?.Count ?? 0) > 5_000))
        {
            throw new ArgumentException("Provide a bounded explicit deletion selection and a request ID.");
        }

        var requestId = requestGuid.ToString("N");
        // Hashes tasks sorted by TaskId and each group's IDs sorted ascending, while groups keep
        // the order they were sent in.
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new
        {
            scope, tasks = input.Tasks.OrderBy(t => t.TaskId).Select(t => new
            {
                t.TaskId, t.Revision, t.WorkflowRunId,
                groups = t.ExecutionIds!.Select(g => new { g!.NodeId, g.NodeRunId, g.HandlerSchemaVersion, g.InputHash, ids = g.Ids.OrderBy(x => x) })
            })
        }, WorkflowJson.Options))));
        var result = new PostParserTaskDeletionResult { RequestId = requestId, RequestedCount = input.Tasks.Count };

        await gate.Semaphore.WaitAsync(ct);
        try
        {
            // Groups with no execution IDs are dropped. Each remaining group's IDs are sorted and
            // replaced by their count and PostParserTaskDeletionProtocol.Hash, so the workflow
            // receives only a count and a hash per group.
            foreach (var requested in input.Tasks.Select(t => new
                     {
                         TaskId = t.TaskId,
                         Groups = t.ExecutionIds!
                             .Where(g => g!.Ids.Count > 0)
                             .Select(g => new
                             {
                                 g!.NodeId,
                                 g.NodeRunId,
                                 g.HandlerSchemaVersion,
                                 g.InputHash,
                                 ExecutionIds = g.Ids.OrderBy(i => i).ToArray()
                             })
                             .Select(g => new PostParserTaskDeletionGroup
                             {
                                 NodeId = g.NodeId,
                                 NodeRunId = g.NodeRunId,
                                 HandlerSchemaVersion = g.HandlerSchemaVersion,
                                 InputHash = g.InputHash,
                                 HistoryRowCount = g.ExecutionIds.Length,
                                 ExecutionIdsHash = PostParserTaskDeletionProtocol.Hash(g.ExecutionIds)
                             })
                             .ToList()
                     }))
            {
                var outcome = await workflow.DeleteUnderGateAsync(requested.TaskId, requested.Groups, requestId, hash, ct);
                // "deleted" and "unchanged" have their own counters, and every other outcome
                // counts as skipped. Unchanged outcomes are left out of Items, so Items lists only
                // deleted and skipped tasks.
                if (outcome.Outcome == "deleted") result.DeletedCount++; else if (outcome.Outcome == "unchanged") result.UnchangedCount++; else result.SkippedCount++;
                if (outcome.Outcome != "unchanged") result.Items.Add(outcome);
            }
        }
        finally { gate.Semaphore.Release(); }
        return result;
    }

    /// <summary>
    /// Length is checked on the untrimmed keyword. A null status or "all" passes, and any other
    /// status must be in StatusGroups. A non-null reason code must be known. The result has the
    /// keyword trimmed, null becoming "", and a null status becoming "all".
    /// </summary>
    private static PostParserTaskFilterScope ValidateFilterScope(PostParserTaskFilterScope scope)
    {
        if (scope == null || scope.Keyword?.Length > 1000 || (scope.Status is not null and not "all" &&
            !StatusGroups.Contains(scope.Status)) || scope.ReasonCode != null && !PostParserAttentionReasons.Known.Contains(scope.ReasonCode))
        {
            throw new ArgumentException("Provide a bounded keyword and valid task status and reason filters.");
        }

        return new PostParserTaskFilterScope { Keyword = scope.Keyword?.Trim() ?? "", Status = scope.Status ?? "all", ReasonCode = scope.ReasonCode };
    }

    public async Task<PostParserTaskPage> Search(PostParserTaskSearchInput input, CancellationToken ct = default)
    {
        var status = input.Status ?? "all";
        // Nonpositive pages become 1, and a page size outside 1..100 becomes 20 rather than
        // throwing. Only the status and reason code can make the call fail.
        var page = input.Page > 0 ? input.Page : 1;
        var ps = input.Ps is >= 1 and <= 100 ? input.Ps : 20;
        if (status != "all" && !StatusGroups.Contains(status) || input.ReasonCode is not null and not ("DateUnavailable" or "CollectorFailure" or "WorkflowFailure"))
        {
            throw new ArgumentException("Paging and filter values are invalid.");
        }

        // Sorting descending on the group rank puts completed (3) first, then other groups (2),
        // failed (1) and running (0). Ties are broken by newest CreatedAt, then highest Id.
        var selected = (await ReadFacts(input.Keyword?.Trim() ?? "", ct))
            .Where(f => (status == "all" || f.Group == status) && (input.ReasonCode is null || f.ReasonCodes.Contains(input.ReasonCode)))
            .OrderByDescending(f => f.Group switch { "running" => 0, "failed" => 1, "completed" => 3, _ => 2 })
            .ThenByDescending(f => f.CreatedAt).ThenByDescending(f => f.Id).ToList();
        var count = selected.Count;
        // For example, page 3 with size 20 skips 40 facts and takes up to 20. A page past the end
        // gives an empty list while TotalCount stays unchanged.
        var offset = (page - 1) * ps;
        var taskPage = selected.Skip(offset).Take(ps).Select(f => f.Id).ToList();
        logger.LogInformation("PostParserTaskService.Search(status={Status}, reason={Reason}, requestedPage={OriginalPage}, resolvedPage={ResolvedPage}, size={Size}, total={Total}, pageReads={PageReads}, fallbackReads={FallbackReads})",
            status, input.ReasonCode ?? "(none)", input.Page, page, ps, count, 2, 0);
        // TotalPages rounds up, so 45 matches at size 20 gives 3. Filtering the sorted list by
        // page IDs keeps the sort order in Items.
        return new PostParserTaskPage
        {
            Page = page, PageSize = ps, TotalCount = count, TotalPages = (int)Math.Ceiling(count / (decimal)ps),
            Items = await ReadTasks(selected.Where(f => taskPage.Contains(f.Id)).ToList(), ct)
        };
    }

    public async Task<PostParserTask?> GetById(int id, CancellationToken ct = default)
    {
        // Nonpositive IDs return null without querying. An empty keyword means ReadFacts filters
        // only by the ID.
        if (id <= 0) return null;
        var selected = await ReadFacts("", ct, id);
        return (await ReadTasks(selected, ct)).SingleOrDefault();
    }

    /// <summary>
    /// Loads every run whose BusinessKeyId is one of the task IDs and groups them by task. Each
    /// fact then takes the run matching its WorkflowRunId; First throws if that run was not loaded.
    /// CanReparse also requires the fact to be the latest and the run's result to be applicable.
    /// </summary>
    private async Task<List<PostParserTask>> ReadTasks(List<ParserPageFact> selected, CancellationToken ct)
    {
        var taskIds = selected.Select(f => f.Id).ToArray();
        var runs = (await db.Set<WorkflowRunDbModel>().AsNoTracking().Where(r => taskIds.Contains(r.BusinessKeyId)).Include(r => r.NodeExecutions)
            .Select(r => new { r.Id, r.BusinessKeyId, r.TriggerSource, r.Status, r.ErrorMessage, r.ErrorCategory, r.ErrorCode, r.AttemptCount, r.NodeExecutions })
            .ToListAsync(ct)).ToLookup(r => r.BusinessKeyId);
        return selected.Select(task =>
        {
            var run = runs[task.Id].Where(r => r.Id == task.WorkflowRunId).OrderByDescending(r => r.Id).First();
            var executions = run.NodeExecutions;
            return new PostParserTask
            {
                Id = task.Id, Status = run.Status, Group = task.Group, Keyword = task.Keyword, Input = task.Input,
                Revision = task.Revision, SourceToken = task.SourceToken, Ordinal = task.Ordinal,
                AcquisitionRunId = task.AcquisitionRunId, TriggerSource = run.TriggerSource, BusinessKeyId = run.BusinessKeyId,
                WorkflowRunId = run.Id, NodeExecutions = executions, CreatedAt = task.CreatedAt, Error = task.Error,
                Reasons = task.Reasons, CreatedPost = task.CreatedPost,
                CanReparse = task.IsLatest && WorkflowResultApplicability.CanApply(run.Status, run.ErrorMessage, run.ErrorCategory, run.ErrorCode, run.AttemptCount, executions)
            };
        }).ToList();
    }

    /// <summary>
    /// Builds a reparse selection from all tasks currently in the "failed" group, carrying each
    /// task's revision and run ID.
    /// </summary>
    public async Task<ReParseFailedPostParserTasksInput> GetFailedSelection(CancellationToken ct = default)
    {
        var selection = new ReParseFailedPostParserTasksInput();
        var facts = await ReadFacts("", ct);
        selection.Tasks = facts.Where(f => f.Group == "failed").Select(f => new PostParserReparseSelection
        {
            TaskId = f.Id, Revision = f.Revision, WorkflowRunId = f.WorkflowRunId
        }).ToList();
        return selection;
    }
}
