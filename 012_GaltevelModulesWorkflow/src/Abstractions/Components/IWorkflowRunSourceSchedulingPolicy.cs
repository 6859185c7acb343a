/*
 * Decides whether a run's trigger kind and sources fall under this policy, and adjusts the task
 * handler builder to match.
 */
using Galtevel.Abstractions.Components.Tasks;
using Galtevel.Modules.Workflow.Abstractions.Models.Domain;

namespace Galtevel.Modules.Workflow.Abstractions.Components;

public interface IWorkflowRunSourceSchedulingPolicy
{
    bool AppliesTo(string triggerKind, IReadOnlyList<WorkflowSourceRef> sources);
    BTaskHandlerBuilder Configure(BTaskHandlerBuilder builder);

    /// <summary>
    /// Implementations that ignore the plan snapshot and step index fall back to the
    /// single-argument overload.
    /// </summary>
    BTaskHandlerBuilder Configure(BTaskHandlerBuilder builder, string planSnapshotJson, int? currentStepIndex) =>
        Configure(builder);
}
