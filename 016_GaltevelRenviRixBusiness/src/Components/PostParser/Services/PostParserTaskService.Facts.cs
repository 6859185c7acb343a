/*
 * Filters parser-task facts by a validated scope, then either returns a bounded selection of task
 * snapshots or builds a purchase preview. Both public methods read facts for the scope's keyword
 * and keep those passing MatchesScope. The preview reloads the matching live rows and their
 * workflow runs (with node executions) without tracking. It skips tasks whose revision or run
 * changed since the facts were read and hands the rest to PurchaseSelection. It then records skips
 * with reasons, per-currency cost totals and counts per skip reason.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Galtevel.RenviRix.Business.Components.PostParser.Models.Db;
using Galtevel.RenviRix.Business.Components.PostParser.Models.Domain;
using Microsoft.EntityFrameworkCore;

namespace Galtevel.RenviRix.Business.Components.PostParser.Services;

public partial class PostParserTaskService<TDbContext> : IPostParserTaskService where TDbContext : DbContext
{
    public async Task<PostParserTaskFilteredSelection> SelectFilteredTasks(
        PostParserTaskFilterScope scope,
        int maxTasks,
        CancellationToken ct = default)
    {
        // Both bounds are inclusive, so 1 and 10000 are accepted while 0 or 10001 throw.
        if (maxTasks is < 1 or > 10_000)
            throw new ArgumentException("Provide a task selection limit between 1 and 10000.");
        var normalized = ValidateFilterScope(scope);
        var all = (await ReadFacts(normalized.Keyword, ct))
            .Where(f => MatchesScope(f, normalized))
            .ToList();
        // When matches exceed the limit, the true count and the overflow flag are still returned
        // but the snapshot list is empty; for example, 12 matches with maxTasks 10 gives (12,
        // true, []).
        return new PostParserTaskFilteredSelection(
            all.Count,
            all.Count > maxTasks,
            all.Count > maxTasks
                ? []
                : all.Select(f => new PostParserTaskSelectionSnapshot(f.Id, f.Revision, f.WorkflowRunId)).ToList());
    }

    /// <summary>
    /// Yields default both for null input and for text that fails to parse as JSON, using the web
    /// serializer defaults.
    /// </summary>
    private static T? ParseLightJson<T>(string? json)
    {
        try { return json == null ? default : JsonSerializer.Deserialize<T>(json, JsonSerializerOptions.Web); }
        catch (JsonException) { return default; }
    }

    /// <summary>
    /// A status of "all" admits every group, and a reason code admits only facts in the "attention"
    /// group whose reasons include that code.
    /// </summary>
    private static bool MatchesScope(ParserPageFact fact, PostParserTaskFilterScope scope) =>
        fact.MatchesKeyword
        && (scope.Status == "all" || fact.Group == scope.Status)
        && (scope.ReasonCode == null
            || (fact.Group == "attention" && fact.AttentionReasons.Contains(scope.ReasonCode)));

    public async Task<PostParserTaskPurchasePreview> PreviewPurchases(
        PostParserTaskFilterScope input,
        CancellationToken ct = default)
    {
        var scope = ValidateFilterScope(input);
        var facts = (await ReadFacts(scope.Keyword, ct))
            .Where(f => MatchesScope(f, scope))
            .ToList();
        // The cap applies to the count after scope filtering, not to the raw fact list.
        if (facts.Count > 10_000)
            throw new ArgumentException("Narrow the purchase filter to at most 10000 tasks.");
        var ids = facts.Select(f => f.Id).ToList();
        // Only the listed columns are projected, and deleted tasks are left out here so they
        // surface below as missingOrDeleted.
        var rows = await ParserTasks.AsNoTracking().Where(t => ids.Contains(t.Id) && !t.IsDeleted).OrderBy(t => t.Id)
            .Select(t => new PostParserTaskDbModel
            {
                Id = t.Id,
                Revision = t.Revision,
                WorkflowRunId = t.WorkflowRunId,
                Source = t.Source,
                Link = t.Link,
                ParsingState = t.ParsingState,
                ContentSnapshotJson = t.ContentSnapshotJson,
                AvailabilityJson = t.AvailabilityJson,
                ContentReadinessJson = t.ContentReadinessJson,
            })
            .ToListAsync(ct);
        var runIds = rows.Where(t => t.WorkflowRunId.HasValue).Select(t => t.WorkflowRunId!.Value).Distinct().ToList();
        // All referenced runs are fetched in one query and keyed by id, so each task's run lookup
        // is a dictionary read.
        var runs = await db.Set<Galtevel.Modules.Workflow.Abstractions.Models.Db.WorkflowRunDbModel>()
            .AsNoTracking().Include(r => r.NodeExecutions).Where(r => runIds.Contains(r.Id))
            .ToDictionaryAsync(r => r.Id, ct);
        var preview = new PostParserTaskPurchasePreview
        {
            Scope = scope,
            MatchedCount = facts.Count,
            AutoBuyThreshold = (decimal) purchaseOptions.Value.AutoBuyThreshold,
            MinimumRemainingCoins = (decimal) purchaseOptions.Value.MinimumRemainingCoins,
        };
        var factsById = facts.ToDictionary(f => f.Id);
        foreach (var task in rows)
        {
            // Every row id came from the fact ids, so this lookup always finds a fact.
            var fact = factsById[task.Id];
            // A changed revision or workflow run means the task moved on since the facts were
            // read, so it is skipped without evaluating a purchase.
            var skipReason = task.Revision != fact.Revision || task.WorkflowRunId != fact.WorkflowRunId
                ? "snapshotChanged"
                : null;
            if (skipReason == null)
            {
                var run = task.WorkflowRunId is { } runId
                    ? runs.GetValueOrDefault(runId)
                    : null;
                // When no selection is returned, the skip recorded below uses the reason
                // PurchaseSelection supplied.
                if (PurchaseSelection(task, run, out skipReason, out _) is { } selection)
                {
                    preview.Tasks.Add(selection);
                    continue;
                }
            }
            preview.Skipped.Add(new PostParserTaskPurchaseSkip(task.Id, skipReason!));
        }
        // Ids with no live row, whether absent or soft-deleted, are reported separately.
        foreach (var missingId in ids.Except(rows.Select(r => r.Id)))
            preview.Skipped.Add(new PostParserTaskPurchaseSkip(missingId, "missingOrDeleted"));
        preview.ActionableCount = preview.Tasks.Count;
        // Costs are summed per code-and-name pair, so one code under two names yields two totals.
        preview.CurrencyTotals = preview.Tasks.GroupBy(t => (t.CurrencyCode, t.CurrencyName))
            .Select(g => new PostParserCurrencyTotal(g.Key.CurrencyCode, g.Key.CurrencyName, g.Sum(t => t.MaxTotalCost)))
            .ToList();
        // The flat total and currency fields are set only when exactly one currency is present and
        // stay unset for zero or several.
        if (preview.CurrencyTotals.Count == 1)
        {
            preview.KnownTotalCost = preview.CurrencyTotals[0].Total;
            preview.CurrencyCode = preview.CurrencyTotals[0].CurrencyCode;
            preview.CurrencyName = preview.CurrencyTotals[0].CurrencyName;
        }
        // For example, two snapshotChanged skips and one missingOrDeleted skip give
        // {snapshotChanged: 2, missingOrDeleted: 1}.
        preview.SkipReasonCounts = preview.Skipped.GroupBy(t => t.Reason)
            .ToDictionary(g => g.Key, g => g.Count());
        return preview;
    }
}
