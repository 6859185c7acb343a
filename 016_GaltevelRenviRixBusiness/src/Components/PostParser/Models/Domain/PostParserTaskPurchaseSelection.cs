/*
 * Carries a purchase selection for one task: identifiers, URLs to lock, a cost ceiling with its
 * currency, and a quote hash.
 */
using System.Collections.Generic;
using System.Globalization;

namespace Galtevel.RenviRix.Business.Components.PostParser.Models.Domain;

public sealed record PostParserTaskPurchaseSelection
{
    public int TaskId { get; set; }
    public int Revision { get; set; }
    public int WorkflowRunId { get; set; }
    public List<string> LockUrls { get; set; } = [];
    public decimal MaxTotalCost { get; set; }
    /// <summary>
    /// Invariant culture keeps the text the same in every locale, so 12.5 reads "12.5" and never
    /// "12,5".
    /// </summary>
    public string MaxTotalCostText => MaxTotalCost.ToString(CultureInfo.InvariantCulture);
    public string CurrencyCode { get; set; }
    public string? CurrencyName { get; set; }
    public string QuoteHash { get; set; } = "";
}
