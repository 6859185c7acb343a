/*
 * The event bus fills Status, TriggerSource, PayloadJson, PlanSnapshotJson, CreatedAt and Sources
 * when it queues a run; the other fields start empty.
 */
using System.ComponentModel.DataAnnotations;
using Galtevel.Modules.Workflow.Abstractions.Models.Domain.Constants;

namespace Galtevel.Modules.Workflow.Abstractions.Models.Db;

/// <summary>One run of a workflow definition, with its sources and node executions.</summary>
public sealed record WorkflowRunDbModel
{
    [Key]
    public int Id { get; set; }
    public int WorkflowDefinitionId { get; set; }
    /// <summary>
    /// Set to Queued on creation; recovery compares this value with its guard before marking the
    /// run Failed.
    /// </summary>
    public WorkflowRunStatus Status { get; set; }
    public string? TriggerSource { get; set; }
    /// <summary>
    /// Not nullable, so a run queued by the event bus, which does not set this field, holds 0.
    /// </summary>
    public int BusinessKeyId { get; set; }
    public string? PayloadJson { get; set; }
    public string? PlanSnapshotJson { get; set; }
    public int? CurrentStepIndex { get; set; }
    public string? CurrentItemJson { get; set; }
    public string? WaitPromptJson { get; set; }
    public string? StepStatsJson { get; set; }
    public string? ErrorMessage { get; set; }
    public string? ErrorCode { get; set; }
    public string? ErrorCategory { get; set; }
    public int AttemptCount { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? StartedAt { get; set; }
    public DateTime? CompletedAt { get; set; }
    public List<WorkflowRunSourceDbModel> Sources { get; set; } = [];
    /// <summary>
    /// Recovery loads these with Include so it can compare their count and latest entry against its
    /// guard.
    /// </summary>
    public List<WorkflowNodeExecutionDbModel> NodeExecutions { get; set; } = [];
}
