namespace Galtevel.Modules.Workflow.Abstractions.Models.Domain;

/// <summary>Live progress of the step a run's task is executing.</summary>
public sealed record WorkflowTaskProgress
{
    public int WorkflowRunId { get; init; }
    public int? StepIndex { get; init; }
    public string ActivityKind { get; init; } = "";
    public string? Stage { get; init; }
    public double? StageProgress { get; init; }
}
