/*
 * Selects parser tasks that match a filter scope and builds a purchase preview for them. Both
 * public methods validate the scope, read keyword-matched facts and keep those that pass
 * MatchesScope. Selection returns id, revision and run-id snapshots. The preview reloads the task
 * rows and their workflow runs, checks each row against its fact, and lets PurchaseSelection
 * accept or skip it. Skipped and absent tasks are counted by reason, and accepted ones are
 * totalled per currency.
 */
using System.Text.Json;
using Galtevel.RenviRix.Business.Components.PostParser.Models.Db;
using Galtevel.RenviRix.Business.Components.PostParser.Models.Domain;
using Galtevel.Modules.Workflow.Abstractions.Models.Db;
using Bootstrap.Components.Configuration.Abstractions;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;

namespace Galtevel.RenviRix.Business.Components.PostParser.Services;

public partial class PostParserTaskService<TDbContext> : IPostParserTaskService where TDbContext : DbContext
{
    public async Task<PostParserTaskFilteredSelection> SelectFilteredTasks(
        PostParserTaskFilterScope scope, int maxTasks, CancellationToken ct = default)
    {
        // The limit must be between 1 and 10,000, inclusive.
        if (maxTasks is < 1 or > 10_000)
        {
            throw new ArgumentException("Provide a task selection limit between 1 and 10000.");
        }

        var normalized = ValidateFilterScope(scope);
        var matched = (await ReadFacts(normalized.Keyword, ct)).Where(fact => MatchesScope(fact, normalized))
            .ToList();
        // Going over the limit still reports the full count and sets the overflow flag, but
        // returns no snapshots. For example, 12 matches with maxTasks 10 give count 12, flag true
        // and an empty list.
        return new PostParserTaskFilteredSelection(matched.Count, matched.Count > maxTasks,
            matched.Count > maxTasks
                ? []
                : matched.Select(f => new PostParserTaskSelectionSnapshot(f.Id, f.Revision,
                    f.WorkflowRunId)).ToList());
    }

    private static T? ParseLightJson<T>(string? json)
    {
        try
        {
            // A null input returns default without parsing. Malformed JSON is caught, so it also
            // returns default instead of throwing.
            return json is null ? default : JsonSerializer.Deserialize<T>(json, JsonSerializerOptions.Web);
        }
        catch (JsonException)
        {
            return default;
        }
    }

    private static bool MatchesScope(ParserPageFact fact, PostParserTaskFilterScope scope)
    {
        if (!fact.MatchesKeyword) return false;
        // "all" lets any group through. Any other status must equal the fact's group exactly.
        if (scope.Status != "all" && fact.Group != scope.Status) return false;
        // && binds tighter than ||, so a reason code matches only facts in the "attention" group
        // that list that reason.
        return scope.ReasonCode is null ||
               fact.Group == "attention" &&
               fact.AttentionReasons.Contains(scope.ReasonCode);
    }

    public async Task<PostParserTaskPurchasePreview> PreviewPurchases(PostParserTaskFilterScope input,
        CancellationToken ct = default)
    {
        var scope = ValidateFilterScope(input);
        var facts = (await ReadFacts(scope.Keyword, ct)).Where(fact => MatchesScope(fact, scope)).ToList();
        // An oversized match set throws here instead of being truncated.
        if (facts.Count > 10000)
        {
            throw new ArgumentException("Narrow the purchase filter to at most 10000 tasks.");
        }

        var ids = facts.Select(f => f.Id).ToList();
        // Deleted rows are excluded, so their ids end up in the missing list further down.
        var rows = await ParserTasks.AsNoTracking()
            .Where(t => ids.Contains(t.Id) && !t.IsDeleted)
            .OrderBy(t => t.Id)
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
                ContentReadinessJson = t.ContentReadinessJson
            })
            .ToListAsync(ct);
        var runIds = rows.Where(t => t.WorkflowRunId.HasValue).Select(t => t.WorkflowRunId!.Value).Distinct()
            .ToList();
        // Node executions are loaded with each run so that PurchaseSelection can read them without
        // further queries.
        var runs = await db.Set<WorkflowRunDbModel>().AsNoTracking()
            .Include(r => r.NodeExecutions)
            .Where(r => runIds.Contains(r.Id)).ToDictionaryAsync(r => r.Id, ct);

        var preview = new PostParserTaskPurchasePreview
        {
            Scope = scope,
            MatchedCount = facts.Count,
            AutoBuyThreshold = (decimal)purchaseOptions.Value.AutoBuyThreshold,
            MinimumRemainingCoins = (decimal)purchaseOptions.Value.MinimumRemainingCoins
        };
        var factsById = facts.ToDictionary(f => f.Id);

        foreach (var task in rows)
        {
            var fact = factsById[task.Id];
            // A changed revision or run id since the facts were read marks the task
            // "snapshotChanged", and PurchaseSelection is not called for it.
            var skip = task.Revision != fact.Revision ||
                       task.WorkflowRunId != fact.WorkflowRunId
                ? "snapshotChanged"
                : null;
            var selection = skip != null
                ? null
                : PurchaseSelection(task,
                    task.WorkflowRunId.HasValue ? runs.GetValueOrDefault(task.WorkflowRunId.Value) : null,
                    out skip, out _);
            if (selection != null)
            {
                preview.Tasks.Add(selection);
            }
            else
            {
                preview.Skipped.Add(new PostParserTaskPurchaseSkip(task.Id, skip));
            }
        }

        // Ids that matched a fact but have no row returned from the query are skipped as
        // "missingOrDeleted".
        foreach (var missing in ids.Except(rows.Select(r => r.Id)))
        {
            preview.Skipped.Add(new PostParserTaskPurchaseSkip(missing, "missingOrDeleted"));
        }

        preview.ActionableCount = preview.Tasks.Count;
        preview.CurrencyTotals = preview.Tasks.GroupBy(t => new { t.CurrencyCode, t.CurrencyName })
            .Select(g => new PostParserCurrencyTotal(g.Key.CurrencyCode, g.Key.CurrencyName,
                g.Sum(t => t.MaxTotalCost))).ToList();
        // The single-currency fields are set only when exactly one currency is present. With mixed
        // currencies, or none, they stay unset and only the per-currency totals apply.
        if (preview.CurrencyTotals.Count == 1)
        {
            preview.KnownTotalCost = preview.CurrencyTotals[0].Total;
            preview.CurrencyCode = preview.CurrencyTotals[0].CurrencyCode;
            preview.CurrencyName = preview.CurrencyTotals[0].CurrencyName;
        }
        preview.SkipReasonCounts = preview.Skipped.GroupBy(s => s.Reason)
            .ToDictionary(g => g.Key, g => g.Count());
        return preview;
    }
}
