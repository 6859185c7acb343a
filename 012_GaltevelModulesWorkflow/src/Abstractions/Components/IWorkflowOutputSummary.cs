namespace Galtevel.Modules.Workflow.Abstractions.Components;

/// <summary>An item that gives a short summary of itself for the node output view.</summary>
public interface IWorkflowOutputSummary
{
    object ToWorkflowOutputSummary();
}
