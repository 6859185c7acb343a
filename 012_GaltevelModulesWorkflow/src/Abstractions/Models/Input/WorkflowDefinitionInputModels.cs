/*
 * Input for adding a definition; Add turns each activity's list position into its 0-based Order
 * and serializes non-empty parameters and bindings to JSON.
 */
using Galtevel.Modules.Workflow.Abstractions.Models.Domain;
using Galtevel.Modules.Workflow.Abstractions.Models.Domain.Constants;

namespace Galtevel.Modules.Workflow.Abstractions.Models.Input;

/// <summary>A new workflow definition with its activities.</summary>
public sealed record WorkflowDefinitionDetailAddInputModel
{
    public required string Name { get; init; }
    public string? Description { get; init; }
    /// <summary>"manual" for a definition started by hand.</summary>
    public string TriggerKind { get; init; } = "manual";
    public string? TriggerFilterJson { get; init; }
    public bool Enabled { get; init; }
    public WorkflowState State { get; init; }
    public IReadOnlyList<WorkflowParameterDefinition> Parameters { get; init; } = Array.Empty<WorkflowParameterDefinition>();
    /// <summary>
    /// List position is the step order: the first entry gets Order 0.
    /// </summary>
    public List<WorkflowActivityInputModel> Activities { get; init; } = [];
}

public sealed record WorkflowActivityInputModel
{
    public required string Kind { get; init; }
    /// <summary>
    /// When this is null, Add assigns node- plus the 1-based position, e.g. the third entry becomes
    /// node-3.
    /// </summary>
    public string? NodeId { get; init; }
    public string? Notes { get; init; }
    public string ConfigJson { get; init; } = "{}";
    public WorkflowActivityErrorBehavior OnItemError { get; init; }
    /// <summary>
    /// Add stores an empty list as null, and reading turns that null back into an empty list.
    /// </summary>
    public IReadOnlyList<WorkflowParameterBinding> ParameterBindings { get; init; } = Array.Empty<WorkflowParameterBinding>();
}
