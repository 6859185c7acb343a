/*
 * Immutable records carry a content review preview and the input that confirms it. A preview holds
 * a scope, a matched count, coin thresholds and tasks. Each task holds targets that describe
 * locked blocks with a price, currency and per-action flags. The confirmation input pairs a scope
 * and request id with per-task selections. Collections start as empty lists and scopes as new
 * instances, so readers can enumerate them without null checks unless a creator sets them to null.
 */
using System.Collections.Generic;
using Galtevel.Modules.PostParser.Models.Domain;
using System.Globalization;
using Galtevel.RenviRix.Business.Components.PostParser.Models.Domain.Constants;

namespace Galtevel.RenviRix.Business.Components.PostParser.Models.Domain;

public sealed record PostParserContentReviewPreview
{
    public PostParserContentReviewScope Scope { get; init; } = new();
    public int MatchedCount { get; init; }
    public decimal AutoBuyThreshold { get; init; }
    public decimal MinimumRemainingCoins { get; init; }
    public List<PostParserContentReviewTask> Tasks { get; init; } = [];
}

public sealed record PostParserContentReviewTask
{
    public int TaskId { get; init; }
    public PostParserSource Source { get; init; }
    public string? Title { get; init; }
    public string? Link { get; init; }
    public int Revision { get; init; }
    public int? WorkflowRunId { get; init; }
    public int DecisionVersion { get; init; }
    public string ContentFingerprint { get; init; }
    public string QuoteHash { get; init; } = "";
    public bool CanSubmit { get; init; }
    public string? BlockReason { get; init; }
    public bool AlreadyUnlocked { get; init; }
    public List<PostParserContentReviewTarget> Targets { get; init; } = [];
}

public sealed record PostParserContentReviewTarget
{
    public string TargetId { get; init; } = "";
    public string? Floor { get; init; }
    public List<string> BlockIds { get; init; } = [];
    public List<PostContentLock> Blocks { get; init; } = [];
    public decimal? Price { get; init; }
    /// <summary>
    /// Formats with the invariant culture, so a price of 12.5 renders as "12.5" whatever the host
    /// locale; it is null whenever Price is null.
    /// </summary>
    public string? PriceText => Price?.ToString(CultureInfo.InvariantCulture);
    public string? CurrencyCode { get; init; }
    public string? CurrencyName { get; init; }
    public bool CanBuy { get; init; }
    public bool CanMarkNotRequired { get; init; }
    public string? BuyBlockReason { get; init; }
    /// <summary>
    /// A target's action is "defer" unless its creator sets another value.
    /// </summary>
    public string DefaultAction { get; init; } = "defer";
}

public sealed record ConfirmPostParserContentReviewInput
{
    public PostParserContentReviewScope Scope { get; init; } = new();
    public string RequestId { get; init; } = "";
    public List<PostParserContentReviewSelection> Tasks { get; init; } = [];
}
