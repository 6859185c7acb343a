/*
 * Data records that hold a content review receipt: fixed request identity and cost limits, a
 * changeable outcome, decision version, problem text and evidence, plus lists of approved targets,
 * purchase attempts and fingerprint transitions. Only members with set accessors can be reassigned
 * after creation, though list contents can still change.
 */
using Galtevel.Modules.PostParser.Models.Domain;

namespace Galtevel.RenviRix.Business.Components.PostParser.Models.Domain;

public sealed record PostParserContentReviewReceipt
{
    /// <summary>
    /// Unless the initializer supplies one, each receipt gets a new GUID written as 32 hex digits
    /// without hyphens.
    /// </summary>
    public string Id { get; init; } = Guid.NewGuid().ToString("N");
    public string RequestId { get; init; } = "";
    public string RequestHash { get; init; } = "";
    public int SourceRevision { get; init; }
    public int WorkflowRunId { get; init; }
    public int DecisionVersion { get; set; }
    public string ContentFingerprint { get; init; } = "";
    public string AccountKeyHash { get; init; } = "";
    public decimal AutoBuyThreshold { get; init; }
    public decimal MinimumRemainingCoins { get; init; }
    public decimal MaxTotalCost { get; init; }
    /// <summary>
    /// Starts as "prepared" when no value is given.
    /// </summary>
    public string ConfirmationOutcome { get; set; } = "prepared";
    public string? Problem { get; set; }
    public PostContent Evidence { get; set; } = new();
    public List<PostParserContentReviewApprovedTarget> Targets { get; init; } = [];
    public List<PostParserContentPurchaseAttempt> Attempts { get; init; } = [];
    public List<PostParserContentReviewTransition> Transitions { get; init; } = [];
}

public sealed record PostParserContentReviewApprovedTarget
{
    public string TargetId { get; init; } = "";
    public string Action { get; init; } = "defer";
    public string Url { get; init; } = "";
    /// <summary>
    /// Nullable here but required on an attempt, so a target can exist without a known price.
    /// </summary>
    public decimal? Price { get; init; }
    public List<string> BlockIds { get; init; } = [];
    public List<string> ReaderTargetIds { get; init; } = [];
}

public sealed record PostParserContentPurchaseAttempt
{
    public string TargetId { get; init; } = "";
    public string Url { get; init; } = "";
    public decimal Price { get; init; }
    public string Status { get; set; } = "pending";
    /// <summary>
    /// Stamped in UTC when the object is constructed.
    /// </summary>
    public DateTime CreatedAt { get; init; } = DateTime.UtcNow;
    public string BeforeFingerprint { get; init; } = "";
    public PostContent BeforeEvidence { get; init; } = new();
}

/// <summary>
/// Record equality compares BlockIds by list reference, so two transitions with equal ids held in
/// separate lists are unequal.
/// </summary>
public sealed record PostParserContentReviewTransition(
    string BeforeFingerprint,
    string AfterFingerprint,
    List<string> BlockIds,
    DateTime CreatedAt
);
