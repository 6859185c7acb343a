using System.Collections.Generic;
using System.Linq;
using Galtevel.RenviRix.Business.Components.PostParser.Fetchers;
using Galtevel.Modules.Workflow.Abstractions.Extensions;
using Galtevel.Modules.Workflow.Abstractions.Models.Db;

namespace Galtevel.RenviRix.Business.Components.PostParser.Workflow;

public static class PostParserPurchaseRules
{
    /// <summary>
    /// False for a null or blank hint. Otherwise it matches the text of any purchaser's Source,
    /// ignoring case.
    /// </summary>
    public static bool SupportsSource(string? sourceHint, IEnumerable<ISharedContentPurchaser> purchasers)
        => !string.IsNullOrWhiteSpace(sourceHint) &&
           purchasers.Any(p => string.Equals(p.Source.ToString(), sourceHint, System.StringComparison.OrdinalIgnoreCase));

    public static string? CurrentActivityKind(WorkflowRunDbModel run)
    {
        // A missing or negative step index means there is no current step, so no kind is resolved.
        if (run.CurrentStepIndex is not { } index || index < 0)
        {
            return null;
        }

        // Prefer the plan snapshot — it's keyed by position and authoritative. This
        // also resolves the current node for a run that has not written a single
        // stepStats/nodeExecutions entry yet (the retry window, and the opening
        // moments of the first attempt), which the two historical reads below
        // cannot see at all. Runs that predate the snapshot fall through unchanged
        // — see WorkflowRunPlans.Read.
        if (run.PlanSnapshotJson is { } planSnapshotJson)
        {
            try
            {
                var plan = Galtevel.Modules.Workflow.Components.WorkflowRunPlans.Read(planSnapshotJson);
                // A readable plan is final. An index past its nodes yields null without consulting
                // the history reads.
                return plan is not null && index < plan.Nodes.Count ? plan.Nodes[index].Kind : null;
            }
            catch (System.IO.InvalidDataException)
            {
                // A snapshot this build can no longer read (a newer format) is not a
                // reason to fail a progress query; fall through to the history reads.
            }
        }

        // The latest execution for the step wins, by highest Id and then highest Attempt. Entries
        // with a blank Kind are skipped.
        var kind = run.NodeExecutions
            .Where(n => n.StepIndex == index && !string.IsNullOrWhiteSpace(n.Kind))
            .OrderByDescending(n => n.Id)
            .ThenByDescending(n => n.Attempt)
            .FirstOrDefault()?.Kind;
        if (kind is not null)
        {
            return kind;
        }

        return run.StepStatsJson?.ParseStepStats()
            .LastOrDefault(s => s.StepIndex == index)?.Kind;
    }
}
