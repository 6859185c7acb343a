/*
 * Records the result of a content review request: per-outcome counts for the request and one
 * outcome item per task, with a status and optional run, review and reason values.
 */
namespace Galtevel.RenviRix.Business.Components.PostParser.Models.Domain;

public sealed record PostParserContentReviewResult
{
    public string RequestId { get; init; } = "";
    public int RequestedCount { get; init; }
    /// <summary>
    /// These counters have public setters, unlike the init-only request fields, so they can be
    /// changed after construction.
    /// </summary>
    public int QueuedCount { get; set; }
    public int UnchangedCount { get; set; }
    public int SkippedCount { get; set; }
    public int FailedCount { get; set; }
    public List<PostParserContentReviewOutcome> Items { get; init; } = [];
}

public sealed record PostParserContentReviewOutcome(
    int TaskId,
    string Status,
    int? WorkflowRunId = null,
    string? ReviewId = null,
    string? Reason = null);
