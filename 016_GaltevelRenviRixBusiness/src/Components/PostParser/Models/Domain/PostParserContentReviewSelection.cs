/*
 * Records one task chosen for content review: its revision, workflow run, decision version and
 * content and quote hashes.
 */
namespace Galtevel.RenviRix.Business.Components.PostParser.Models.Domain;

public sealed record PostParserContentReviewSelection
{
    public int TaskId { get; init; }
    public int Revision { get; init; }
    public int WorkflowRunId { get; init; }
    public int DecisionVersion { get; init; }
    public string ContentFingerprint { get; init; } = "";
    public string QuoteHash { get; init; } = "";
    /// <summary>
    /// Each target pairs a target id with an action string; the list starts empty.
    /// </summary>
    public List<PostParserContentReviewAction> Targets { get; init; } = [];
}

public sealed record PostParserContentReviewAction(
    string TargetId,
    string Action);
