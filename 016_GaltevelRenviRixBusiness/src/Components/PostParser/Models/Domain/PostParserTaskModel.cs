/*
 * Domain form of a post parser task: its source and link, its parsing and workflow state, its
 * grouping for the list, and the deserialized results, content snapshot and availability. It also
 * carries the two coin amounts, AutoBuyThreshold and MinimumRemainingCoins.
 */
using System.Text.Json.Nodes;
using Galtevel.Modules.PostParser.Models.Domain;
using Galtevel.Modules.Workflow.Abstractions.Models.Domain.Constants;
using Galtevel.RenviRix.Business.Components.PostParser.Models.Domain.Constants;

namespace Galtevel.RenviRix.Business.Components.PostParser.Models.Domain;

public record PostParserTask
{
    public int Id { get; set; }
    public PostParserSource Source { get; set; }
    public string Link { get; set; } = "";
    public string? Title { get; set; }
    /// <summary>
    /// A new record starts in the "pending" parsing state.
    /// </summary>
    public string ParsingState { get; set; } = "pending";
    public int Revision { get; set; }
    public int? WorkflowRunId { get; set; }
    public WorkflowRunStatus? WorkflowStatus { get; set; }
    public string? Group { get; set; }
    public List<string> AttentionReasons { get; set; } = [];
    public DateTime CreatedAt { get; set; }
    public DateTime? ParsedAt { get; set; }
    public string? Error { get; set; }
    /// <summary>
    /// Results are keyed by parse target, and a target may map to a null node.
    /// </summary>
    public Dictionary<PostParseTarget, JsonNode?>? Results { get; set; }
    public PostContent? ContentSnapshot { get; set; }
    public PostAvailabilityAssessment? Availability { get; set; }
    public decimal AutoBuyThreshold { get; set; }
    public decimal MinimumRemainingCoins { get; set; }
}
