/*
 * A provider says through CanHandle which activity kinds it serves, and reads a runtime snapshot
 * for each context.
 */
namespace Galtevel.Modules.Workflow.Abstractions.Components;

public interface IWorkflowActivityRuntimeEvidence
{
}

public interface IWorkflowActivityRuntimeProvider
{
    bool CanHandle(string activityKind);
    ValueTask<WorkflowActivityRuntimeSnapshot> ReadAsync(WorkflowActivityRuntimeContext context, CancellationToken ct);
}
