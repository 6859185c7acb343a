using Galtevel.Modules.Workflow.Abstractions.Models.Domain;

namespace Galtevel.Modules.Workflow.Abstractions.Components;

/// <summary>An item that describes what it produced as output blocks of the node that handled it.</summary>
public interface IWorkflowOutputMetadata
{
    IReadOnlyList<WorkflowOutputBlock> GetWorkflowOutputMetadata(string activityKind);
}
