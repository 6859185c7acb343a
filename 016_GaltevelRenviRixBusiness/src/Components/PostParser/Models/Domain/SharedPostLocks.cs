/*
 * Defines the record for a lock on shared content and works out which attention reason codes apply
 * to a post parser task. For reads the download-info result and the content snapshot, then asks
 * PostParserTaskSummary how to classify the task. Only a task classified as "attention" goes on to
 * Create. Create builds the codes from the parsing state, the offer prices against the auto-buy
 * threshold, the balance less the reserve, the availability evidence and whether the information
 * is complete.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Galtevel.RenviRix.Business.Components.PostParser.Models.Domain.Constants;
using Galtevel.RenviRix.Business.Components.PostParser.Services;
using Galtevel.Modules.PostParser.Models.Domain;
using Galtevel.Modules.PostParser.Services;

namespace Galtevel.RenviRix.Business.Components.PostParser.Models.Domain;

public record SharedContentLock(string Url, decimal? Price, bool IsBought)
{
    public string? Id { get; init; }
    public string? Floor { get; init; }
    public string? BlockId { get; init; }
    public string? PurchaseTargetId { get; init; }
    public string? ContextText { get; init; }
    public string? CurrencyCode { get; init; }
    public string? CurrencyName { get; init; }
}

public static class PostParserAttentionReasons
{
    /// <summary>
    /// Holds each of the ten codes that Create can add.
    /// </summary>
    public static readonly IReadOnlySet<string> Known = new HashSet<string>
    {
        "aiConfiguration",
        "possiblyExpired",
        "availabilityUnknown",
        "priceUnknown",
        "overPurchaseLimit",
        "balanceUnknown",
        "insufficientBalance",
        "purchaseRequired",
        "incompleteInformation",
        "workflowWaiting"
    };

    public static List<string> For(PostParserTask task)
    {
        var root = task.Results?.GetValueOrDefault(PostParseTarget.DownloadInfo) as JsonObject;
        // Accepts the payload under a "data" or "Data" key, or directly at the root when neither
        // key is present.
        var data = (root?["data"] ?? root?["Data"] ?? root) as JsonObject;
        // Counts as incomplete only when the flag is present and is a boolean false; a missing or
        // non-boolean flag leaves incomplete false.
        var incomplete = (data?["isComplete"] ?? data?["IsComplete"]) is JsonValue v &&
                         v.TryGetValue<bool>(out var complete) && !complete;
        var blocking = task.ContentSnapshot is not null &&
                       PostContentReadinessPolicy.HasBlockingLocks(task.ContentSnapshot);
        var summary = PostParserTaskSummary.Classify(task.WorkflowRunId, task.WorkflowStatus,
            task.ParsingState, PostParserTaskSummary.IsFailed(task),
            incomplete || blocking, (data?["resources"] ?? data?["Resources"]) is JsonArray,
            false);
        // Any other classification yields an empty list; Create then uses its default of null for
        // the blocking locks.
        return summary != "attention"
            ? []
            : Create(task.ParsingState, incomplete, task.ContentSnapshot, task.Availability?.Status,
                task.Availability?.Evidence, task.AutoBuyThreshold, task.MinimumRemainingCoins,
                null);
    }

    public static List<string> Create(string state, bool incomplete, PostContent? content,
        string? availability, IEnumerable<string>? evidence, decimal threshold, decimal reserve,
        IReadOnlyList<PostContentLock>? blocking = null)
    {
        var reasons = new List<string>();
        if (state == "awaitingAi") reasons.Add("aiConfiguration");
        var offers = content is null ? [] : PostParserPurchaseQuote.Offers(content, blocking).ToList();
        if (offers.Count > 0)
        {
            var status = PostAvailabilityEvidencePolicy.EffectiveStatus(availability, evidence);
            if (status == "expired") reasons.Add("possiblyExpired");
            else if (status is null or "unknown") reasons.Add("availabilityUnknown");
            if (offers.Any(offer => offer.Price is null or < 0)) reasons.Add("priceUnknown");
            // A negative threshold raises overPurchaseLimit even when no offer is over it, but
            // only when at least one offer exists.
            if (offers.Any(offer => offer.Price > threshold) || threshold < 0) reasons.Add("overPurchaseLimit");
            if (offers.Any(offer => offer.Price > 0 && offer.Price <= threshold))
            {
                if (content!.Balance is null) reasons.Add("balanceUnknown");
                else if (offers.Where(offer => offer.Price > 0 && offer.Price <= threshold).Sum(offer => offer.Price!.Value) >
                         content.Balance - reserve) reasons.Add("insufficientBalance");
            }
            // Added whenever any offer exists, whatever the price and balance checks found.
            reasons.Add("purchaseRequired");
        }
        if (incomplete || state == "partial") reasons.Add("incompleteInformation");
        // Acts as the fallback, so the returned list is never empty.
        if (reasons.Count == 0) reasons.Add("workflowWaiting");
        return reasons;
    }
}
