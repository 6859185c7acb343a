using Galtevel.Modules.Workflow.Abstractions.Models.Domain.Constants;

namespace Galtevel.Modules.Workflow.Abstractions.Models.Domain;

/// <summary>A workflow: the trigger that starts it and its activities in order.</summary>
public sealed record WorkflowDefinition
{
    public int Id { get; init; }
    public required string Name { get; init; }
    public string? Description { get; init; }
    public required string TriggerKind { get; init; }
    public string? TriggerFilterJson { get; init; }
    public bool Enabled { get; init; }
    public WorkflowState State { get; init; }
    public IReadOnlyList<WorkflowParameterDefinition> Parameters { get; init; } = Array.Empty<WorkflowParameterDefinition>();
    public WorkflowInvocationSnapshot? ParameterSnapshot { get; init; }
    /// <summary>
    /// A mutable list, in ascending Order when it is built from rows.
    /// </summary>
    public List<WorkflowActivity> Activities { get; init; } = [];
}

/// <summary>One step of a workflow definition.</summary>
public sealed record WorkflowActivity
{
    public int Id { get; init; }
    public int WorkflowDefinitionId { get; init; }
    public int Order { get; init; }
    public string? NodeId { get; init; }
    public required string Kind { get; init; }
    public string? Notes { get; init; }
    /// <summary>
    /// Defaults to an empty JSON object; OnItemError defaults to Fail, the zero member.
    /// </summary>
    public string ConfigJson { get; init; } = "{}";
    public WorkflowActivityErrorBehavior OnItemError { get; init; }
    public IReadOnlyList<WorkflowParameterBinding> ParameterBindings { get; init; } = Array.Empty<WorkflowParameterBinding>();
}
