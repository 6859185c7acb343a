/*
 * Search filters pass through ValidateFilterScope first. ReadFacts then supplies per-task facts
 * from one SQLite JSON query. ReadTasks loads the full rows for the facts the caller selected,
 * keeps the facts' order, and lays the derived group and reasons over each task. Rows marked
 * deleted by RemoveByLinks drop out of the facts query.
 */
using System.Linq.Expressions;
using Galtevel.RenviRix.Business.Components.PostParser.Extensions;
using Galtevel.RenviRix.Business.Components.PostParser.Models.Db;
using Galtevel.RenviRix.Business.Components.PostParser.Models.Domain;
using Microsoft.EntityFrameworkCore;

namespace Galtevel.RenviRix.Business.Components.PostParser.Services;

/// <summary>
/// The members the other parts of this class call and no built part holds: the fact query, the
/// group names, the scope check, the task read and the removal by links.
/// </summary>
public partial class PostParserTaskService<TDbContext> : IPostParserTaskService where TDbContext : DbContext
{
    /// <summary>
    /// The group names that PostParserTaskSummary.Classify can return. A status filter must be one
    /// of these or "all", compared case-sensitively.
    /// </summary>
    private static readonly HashSet<string> StatusGroups =
        ["pending", "queued", "running", "paused", "attention", "failed", "completed"];

    private static readonly HashSet<string> RunningStages = ["fetching", "analyzing", "saving"];

    /// <summary>
    /// {0} keyword ("" matches all), {1} the missing-run error text, {2}..{3} the id range.
    /// </summary>
    private const string FactsSql = """
        SELECT t.Id, t.Revision, t.WorkflowRunId, NULL AS WorkflowStatus, t.ParsingState, t.CreatedAt,
            ({0} = '' OR instr(lower(t.Link), lower({0})) > 0 OR instr(lower(coalesce(t.Title, '')), lower({0})) > 0) AS MatchesKeyword,
            (t.ParsingState = 'pending') AS IsPending,
            (t.Error IS NOT NULL) AS StoredError,
            coalesce(t.Error = {1}, 0) AS MissingRunError,
            (t.ParsingState = 'complete') AS SavedComplete,
            EXISTS (SELECT 1 FROM json_each(coalesce(t.ContentSnapshotJson, '{{}}'), '$.locks') l
                    WHERE NOT coalesce(json_extract(l.value, '$.isBought'), 0)) AS HasLocks,
            0 AS TargetError,
            (coalesce(json_extract(t.Results, '$.DownloadInfo.isComplete'), 1) = 0) AS DownloadIncomplete,
            (coalesce(json_array_length(t.Results, '$.DownloadInfo.resources'), 0) > 0) AS HasResources,
            (json_type(t.Results, '$.DownloadInfo') IS NOT NULL) AS AllTargetsHaveData,
            json_extract(t.ContentSnapshotJson, '$.locks') AS LockJson,
            json_extract(t.ContentReadinessJson, '$.projection') AS ReadinessProjectionJson,
            json_extract(t.ContentSnapshotJson, '$.readiness.fingerprint') AS ReadinessFingerprint,
            json_extract(t.AvailabilityJson, '$.status') AS AvailabilityStatus,
            json_extract(t.AvailabilityJson, '$.evidence') AS AvailabilityEvidenceJson,
            json_extract(t.ContentSnapshotJson, '$.balance') AS Balance,
            json_extract(t.ContentSnapshotJson, '$.sourceHint') AS ContentSourceHint,
            json_extract(t.ContentSnapshotJson, '$.sourceUrl') AS ContentSourceUrl
        FROM PostParserTasks t
        WHERE NOT t.IsDeleted AND t.Id BETWEEN {2} AND {3}
        ORDER BY t.Id
        """;

    /// <summary>
    /// A null keyword becomes the empty string, which the facts query treats as matching every
    /// task.
    /// </summary>
    private Task<List<ParserPageFact>> ReadFacts(string? keyword, CancellationToken ct, int taskId = 0) =>
        QueryTaskFacts(keyword ?? "", taskId, ct);

    /// <summary>
    /// Rejects a null scope, a keyword over 1000 characters, an unknown status or an unknown reason
    /// code. It then returns a normalized copy: the keyword trimmed or empty, and the status "all"
    /// when null. The length check runs before trimming. A status of "Failed" is rejected because
    /// the set compares exactly.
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

    /// <summary>The tasks of the facts, in the facts' order, with the group and reasons the facts derived.</summary>
    private async Task<List<PostParserTask>> ReadTasks(List<ParserPageFact> selected, CancellationToken ct)
    {
        // Rows are loaded untracked in one query, then the facts are walked in order, so the
        // result keeps the facts' sort. A fact whose row is not found is dropped rather than
        // causing an exception.
        var ids = selected.Select(f => f.Id).ToList();
        var rows = await ParserTasks.AsNoTracking().Where(t => ids.Contains(t.Id)).ToDictionaryAsync(t => t.Id, ct);
        // The purchase thresholds come from the current purchase options and are the same for
        // every task.
        return selected.Where(f => rows.ContainsKey(f.Id)).Select(f => rows[f.Id].ToDomainModel() with
        {
            WorkflowStatus = f.WorkflowStatus,
            Group = f.Group,
            AttentionReasons = f.AttentionReasons,
            AutoBuyThreshold = purchaseOptions.Value.AutoBuyThreshold,
            MinimumRemainingCoins = purchaseOptions.Value.MinimumRemainingCoins
        }).ToList();
    }

    public async Task RemoveByLinks(Expression<Func<PostParserTaskDbModel, bool>> selector, CancellationToken ct = default)
    {
        // Issues one UPDATE that marks every row the predicate selects as deleted, bypassing the
        // change tracker. The facts query and the background parser both skip such rows.
        await ParserTasks.Where(selector).ExecuteUpdateAsync(s => s.SetProperty(t => t.IsDeleted, true), ct);
    }
}
