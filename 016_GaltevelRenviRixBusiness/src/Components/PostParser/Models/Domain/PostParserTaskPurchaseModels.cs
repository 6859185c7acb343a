/*
 * Plain data records for a task purchase flow. A preview describes matched tasks, chosen
 * selections, skipped tasks and cost totals per currency. An input carries a scope and the
 * selected tasks to confirm. A result counts and lists per-task outcomes. Decimal totals also
 * expose text forms built with the invariant culture.
 */
using System.Globalization;

namespace Galtevel.RenviRix.Business.Components.PostParser.Models.Domain;

public sealed record PostParserTaskPurchasePreview
{
    public PostParserTaskFilterScope Scope { get; set; } = new();
    public int MatchedCount { get; set; }
    public int ActionableCount { get; set; }
    public decimal KnownTotalCost { get; set; }
    /// <summary>
    /// Computed on each read with the invariant culture, so the decimal separator is a dot whatever
    /// the thread culture; 1234.50m gives "1234.50".
    /// </summary>
    public string KnownTotalCostText => KnownTotalCost.ToString(CultureInfo.InvariantCulture);
    public string? CurrencyCode { get; set; }
    public string? CurrencyName { get; set; }
    public List<PostParserCurrencyTotal> CurrencyTotals { get; set; } = [];
    public decimal AutoBuyThreshold { get; set; }
    public decimal MinimumRemainingCoins { get; set; }
    /// <summary>
    /// Keyed by reason text with a count per reason; starts empty.
    /// </summary>
    public Dictionary<string, int> SkipReasonCounts { get; set; } = [];
    public List<PostParserTaskPurchaseSelection> Tasks { get; set; } = [];
    public List<PostParserTaskPurchaseSkip> Skipped { get; set; } = [];
}

public sealed record PostParserTaskPurchaseSkip(int TaskId, string Reason);

public sealed record ConfirmPostParserTaskPurchasesInput
{
    public PostParserTaskFilterScope Scope { get; set; } = new();
    public List<PostParserTaskPurchaseSelection> Tasks { get; set; } = [];
}

public sealed record PostParserTaskPurchaseResult
{
    public int RequestedCount { get; set; }
    public int QueuedCount { get; set; }
    public int SkippedCount { get; set; }
    public int FailedCount { get; set; }
    public List<PostParserTaskPurchaseOutcome> Items { get; set; } = [];
}

public sealed record PostParserTaskPurchaseOutcome(
    int TaskId, string Status, int? WorkflowRunId = null, string? Reason = null);

public sealed record PostParserCurrencyTotal(string CurrencyCode, string? CurrencyName, decimal Total)
{
    /// <summary>
    /// Same invariant formatting as the preview total, applied to each currency's total.
    /// </summary>
    public string TotalText => Total.ToString(CultureInfo.InvariantCulture);
}
