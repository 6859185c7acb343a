/*
 * A run's node executions share WorkflowRunId; interrupted-run recovery takes the one with the
 * highest Id as the latest and compares its Status, NodeId and Attempt.
 */
using System.ComponentModel.DataAnnotations;

namespace Galtevel.Modules.Workflow.Abstractions.Models.Db;

/// <summary>One execution of a run's node, stored row of <see cref="Domain.WorkflowNodeExecution"/>.</summary>
public sealed record WorkflowNodeExecutionDbModel
{
    [Key]
    public long Id { get; set; }
    public int WorkflowRunId { get; set; }
    public string NodeId { get; set; } = "";
    public int StepIndex { get; set; }
    public string Kind { get; set; } = "";
    public int Attempt { get; set; }
    /// <summary>
    /// A new row starts as running; the status is stored as free text, not as an enum.
    /// </summary>
    public string Status { get; set; } = "running";
    public DateTime StartedAt { get; set; }
    public DateTime? CompletedAt { get; set; }
    public string? OutputsJson { get; set; }
    public bool OutputsTruncated { get; set; }
    public string? InputsJson { get; set; }
    public bool InputsTruncated { get; set; }
}
