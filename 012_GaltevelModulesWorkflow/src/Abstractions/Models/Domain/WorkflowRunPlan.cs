/*
 * Immutable record describing a workflow run: its name, version, trigger kind with optional filter
 * JSON, optional template id, parameter definitions with an optional invocation snapshot, and its
 * list of nodes.
 */
using System;
using System.Collections.Generic;

namespace Galtevel.Modules.Workflow.Abstractions.Models.Domain;

/// <summary>
/// A pinned workflow run graph.
/// </summary>
public sealed record WorkflowRunPlan
{
    /// <summary>
    /// Parameters and Nodes default to empty arrays, so a plan built with only the required Name
    /// and TriggerKind still enumerates without null checks.
    /// </summary>
    public IReadOnlyList<WorkflowParameterDefinition> Parameters { get; init; } = Array.Empty<WorkflowParameterDefinition>();
    public WorkflowInvocationSnapshot? ParameterSnapshot { get; init; }
    public int Version { get; init; } = 1;
    public required string Name { get; init; }
    public required string TriggerKind { get; init; }
    public string? TriggerFilterJson { get; init; }
    public int? TemplateDefinitionId { get; init; }
    public IReadOnlyList<WorkflowRunPlanNode> Nodes { get; init; } = Array.Empty<WorkflowRunPlanNode>();
}
