using Galtevel.Modules.Workflow.Abstractions.Components;
using Galtevel.Modules.Workflow.Abstractions.Models.Domain;

namespace Galtevel.Modules.Workflow.Components;

/// <summary>Picks the first registered source scheduling policy that applies to a run.</summary>
public sealed class WorkflowRunSchedulingPolicyResolver(IEnumerable<IWorkflowRunSourceSchedulingPolicy> policies)
{
    public IWorkflowRunSourceSchedulingPolicy? Resolve(string triggerKind, IReadOnlyList<WorkflowSourceRef> sources) =>
        policies.FirstOrDefault(p => p.AppliesTo(triggerKind, sources));
}
