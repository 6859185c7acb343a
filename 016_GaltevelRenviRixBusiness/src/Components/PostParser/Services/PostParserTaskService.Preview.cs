/*
 * Confirms content reviews and builds task selections for this service. ConfirmContentReview
 * validates a client selection, hashes it, and then holds the shared gate semaphore while it goes
 * through each task. For each task it replays an outcome already recorded under the same request
 * ID, skips the task if its snapshot or scope has changed, or passes it to the workflow for
 * confirmation. PreviewDeletion, GetById and GetFailedSelection read task facts through ReadFacts.
 * They pass 0 for list reads and a specific ID for a single task.
 */
using System.Runtime.CompilerServices;
using System.Text;
using Galtevel.RenviRix.Business.Components.PostParser.Models.Db;
using Galtevel.RenviRix.Business.Components.PostParser.Models.Domain;
using Galtevel.Modules.Workflow.Abstractions.Components;
using Galtevel.Modules.Workflow.Abstractions.Models.Db;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Galtevel.RenviRix.Business.Components.PostParser.Services;

public partial class PostParserTaskService<TDbContext> : IPostParserTaskService where TDbContext : DbContext
{
    public async Task<PostParserContentReviewResult> ConfirmContentReview(ConfirmPostParserContentReviewInput input, CancellationToken ct = default)
    {
        var scope = ValidateReviewScope(input.Scope);
        // The selection is rejected unless the request ID parses as a GUID and there are 1 to
        // 10000 tasks with distinct TaskIds. Each task needs positive IDs, a non-negative revision
        // and decision version, and a fingerprint and quote hash of exactly 64 characters. Each
        // task may have at most 256 targets, drawn only from the two known names and with no
        // repeats.
        if (!Guid.TryParse(input.RequestId, out var requestIdentity) || input.Tasks == null || input.Tasks.Count is 0 or > 10000 ||
            input.Tasks.Any(t => t == null || t.TaskId <= 0 || t.Revision < 0 || t.WorkflowRunId <= 0 ||
                t.ContentFingerprint?.Length != 64 || t.QuoteHash?.Length != 64 || t.DecisionVersion < 0 || t.Targets == null ||
                t.Targets.Count > 256 || t.Targets.Any(a => a.TargetId is not ("sourceFile" or "upstreamDirectory")) ||
                t.Targets.Select(a => a.TargetId).Distinct(StringComparer.Ordinal).Count() != t.Targets.Count) ||
            input.Tasks.Select(t => t.TaskId).Distinct().Count() != input.Tasks.Count)
            throw new ArgumentException("Provide a bounded, unique selection from the content review preview and a request ID.");
        // The "N" format is 32 hex digits without hyphens, so braced or hyphenated spellings of
        // the same GUID give the same request ID.
        var requestId = requestIdentity.ToString("N");
        // Tasks are sorted by TaskId and targets by TargetId before serializing. This way the same
        // selection sent in a different order gives the same SHA-256 hex hash.
        var hash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(System.Text.Json.JsonSerializer.Serialize(new
        {
            scope,
            Tasks = input.Tasks.OrderBy(t => t.TaskId).Select(t => new { t.TaskId, t.Revision, t.WorkflowRunId, t.DecisionVersion, t.ContentFingerprint, t.QuoteHash, Targets = t.Targets.OrderBy(a => a.TargetId) })
        }, WorkflowJson.Options))));
        var result = new PostParserContentReviewResult { RequestId = requestId, RequestedCount = input.Tasks.Count };
        // The semaphore is released in the finally block, so an exception or cancellation cannot
        // leave the gate held.
        await gate.Semaphore.WaitAsync(ct);
        try
        {
            // The database Contains match is only a coarse text filter. The parsed reviews below
            // then compare the request ID exactly.
            var priorRequests = await ParserTasks.AsNoTracking().Where(t => t.ContentReadinessJson != null &&
                t.ContentReadinessJson!.Contains(requestId)).Select(t => t.ContentReadinessJson).ToListAsync(ct);
            var requestBelongsToDifferentHash = priorRequests.SelectMany(s => PostParserContentReadinessState.Read(s).Reviews)
                .Any(r => r.RequestId == requestId && r.RequestHash != hash);
            if (requestBelongsToDifferentHash)
                throw new InvalidOperationException("POST_CONTENT_REVIEW_REQUEST_CHANGED: Use a new request ID for a different review selection.");
            foreach (var requested in input.Tasks)
            {
                ct.ThrowIfCancellationRequested();
                var row = await ParserTasks.AsNoTracking().SingleOrDefaultAsync(t => t.Id == requested.TaskId, ct);
                var prior = PostParserContentReadinessState.Read(row?.ContentReadinessJson).Reviews.LastOrDefault(r => r.RequestId == requestId);
                // On a retry the recorded outcome is returned instead of confirming again. A
                // stored "prepared" outcome is reported as "failed", and any other outcome is
                // returned as it was recorded.
                if (prior != null) { result.Items.Add(new(requested.TaskId, prior.ConfirmationOutcome == "prepared" ? "failed" : prior.ConfirmationOutcome, prior.WorkflowRunId, prior.Id, prior.Problem)); continue; }
                // For example, a row at revision 3 against a requested revision of 2 gives
                // "snapshotChanged". A missing or deleted row takes precedence over that check.
                var problem = row == null || row.IsDeleted ? "missingOrDeleted" :
                    row.Revision != requested.Revision || row.WorkflowRunId != requested.WorkflowRunId ? "snapshotChanged" : null;
                // Facts are read only for rows that passed the snapshot check. A missing fact, or
                // one outside the review scope, becomes "scopeChanged".
                var fact = problem == null ? (await ReadFacts(scope.Keyword, ct, requested.TaskId)).SingleOrDefault() : null;
                if (problem == null && (fact == null || !MatchesReviewScope(fact, scope))) problem = "scopeChanged";
                if (problem != null) { result.Items.Add(new(requested.TaskId, "skipped", requested.WorkflowRunId, null, problem)); continue; }
                var run = await db.Set<WorkflowRunDbModel>().Include(r => r.NodeExecutions).SingleOrDefaultAsync(r => r.Id == requested.WorkflowRunId, ct);
                try { result.Items.Add(await workflow.ConfirmContentReviewUnderGateAsync(row!, run!, scope, requested, requestId, hash, ct)); }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    logger.LogWarning(ex, "Content review could not be accepted for task {TaskId}.", requested.TaskId);
                    // Clearing the tracker drops entities left over from the failed attempt, so
                    // later tasks in the loop do not save them.
                    db.ChangeTracker.Clear();
                    result.Items.Add(new(requested.TaskId, "failed", requested.WorkflowRunId, null, "queueFailed"));
                }
            }
        }
        finally { gate.Semaphore.Release(); }
        // Totals are counted from item statuses after the loop, so an item with any other status
        // is counted in none of them.
        result.QueuedCount = result.Items.Count(i => i.Status == "queued");
        result.UnchangedCount = result.Items.Count(i => i.Status == "unchanged");
        result.SkippedCount = result.Items.Count(i => i.Status == "skipped");
        result.FailedCount = result.Items.Count(i => i.Status == "failed");
        return result;
    }

    public async Task<PostParserTaskDeletionPreview> PreviewDeletion(PostParserTaskFilterScope scope, CancellationToken ct = default)
    {
        var normalized = ValidateFilterScope(scope);
        var matching = (await ReadFacts(normalized.Keyword, ct, 0)).Where(f => MatchesScope(f, normalized)).ToList();
        // The 10000 limit is applied after the in-memory scope filter, not in the query.
        if (matching.Count > 10000) throw new ArgumentException("Narrow the deletion filter to at most 10000 tasks.");
        return new()
        {
            Scope = normalized,
            Count = matching.Count,
            Tasks = matching.Select(f => new PostParserTaskDeletionSelection { TaskId = f.Id, Revision = f.Revision, WorkflowRunId = f.WorkflowRunId }).ToList()
        };
    }

    private static PostParserTaskFilterScope ValidateFilterScope(PostParserTaskFilterScope scope)
    {
        // Status must be null, "all" or a known status group. A reason code must be a known
        // attention reason.
        if (scope == null || scope.Keyword?.Length > 1000 ||
            scope.Status is not (null or "all") && !StatusGroups.Contains(scope.Status) ||
            scope.ReasonCode != null && !PostParserAttentionReasons.Known.Contains(scope.ReasonCode))
            throw new ArgumentException("Provide a bounded keyword and valid task status and reason filters.");
        // Null keyword and status become "" and "all", and the keyword is trimmed.
        return new() { Keyword = scope.Keyword?.Trim() ?? "", Status = scope.Status ?? "all", ReasonCode = scope.ReasonCode };
    }

    public async Task<PostParserTask?> GetById(int id, CancellationToken ct = default)
    {
        // IDs of zero or below return null without querying.
        if (id <= 0) return null;
        var selected = await ReadFacts("", ct, id);
        return (await ReadTasks(selected, ct)).SingleOrDefault();
    }

    public async Task<ReParseFailedPostParserTasksInput> GetFailedSelection(CancellationToken ct = default)
    {
        // Each failed task's revision and workflow run are recorded so the selection captures the
        // state seen at this moment.
        var selected = await ReadFacts("", ct, 0);
        return new()
        {
            Tasks = selected.Where(f => f.Group == "failed")
                .Select(f => new PostParserReparseSelection { TaskId = f.Id, Revision = f.Revision, WorkflowRunId = f.WorkflowRunId }).ToList()
        };
    }
}
