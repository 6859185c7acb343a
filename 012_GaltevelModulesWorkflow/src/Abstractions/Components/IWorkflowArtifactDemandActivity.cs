namespace Galtevel.Modules.Workflow.Abstractions.Components;

public interface IWorkflowCheckpointedActivity
{
}

/// <summary>An activity that can satisfy a demand for files on behalf of the item it receives.</summary>
public interface IWorkflowArtifactDemandActivity
{
    Task<object> TrySatisfyAsync(WorkflowExecutionContext context, object item, string configJson, CancellationToken ct);
}
