/*
 * Immutable record for one node in a run plan, pairing its id and kind with JSON configuration,
 * parameter bindings, notes and per-item error behavior.
 */
using System;
using System.Collections.Generic;
using Galtevel.Modules.Workflow.Abstractions.Models.Domain.Constants;

namespace Galtevel.Modules.Workflow.Abstractions.Models.Domain;

public sealed record WorkflowRunPlanNode
{
    public IReadOnlyList<WorkflowParameterBinding> ParameterBindings { get; init; } = Array.Empty<WorkflowParameterBinding>();
    public required string NodeId { get; init; }
    public required string Kind { get; init; }
    /// <summary>
    /// Starts as an empty JSON object when not set.
    /// </summary>
    public string ConfigJson { get; init; } = "{}";
    public string? Notes { get; init; }
    public WorkflowActivityErrorBehavior OnItemError { get; init; } = WorkflowActivityErrorBehavior.Fail;
}
