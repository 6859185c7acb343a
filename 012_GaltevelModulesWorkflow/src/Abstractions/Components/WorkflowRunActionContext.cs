/*
 * Context given when acting on a run, optionally pinned to a current node and activity kind.
 */
using Galtevel.Modules.Workflow.Abstractions.Models.Domain;

namespace Galtevel.Modules.Workflow.Abstractions.Components;

public sealed record WorkflowRunActionContext(
    WorkflowRun Run,
    string? CurrentNodeId = null,
    string? CurrentActivityKind = null,
    IReadOnlyList<IWorkflowActivityRuntimeEvidence>? Evidence = null)
{
    /// <summary>
    /// Null evidence becomes an empty array, so readers can enumerate without a null check.
    /// </summary>
    public IReadOnlyList<IWorkflowActivityRuntimeEvidence> RuntimeEvidence { get; } =
        Evidence ?? Array.Empty<IWorkflowActivityRuntimeEvidence>();
}
