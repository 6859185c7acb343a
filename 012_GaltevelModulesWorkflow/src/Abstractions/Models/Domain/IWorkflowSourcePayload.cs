namespace Galtevel.Modules.Workflow.Abstractions.Models.Domain;

/// <summary>A trigger payload that names the business entities a run touches.</summary>
public interface IWorkflowSourcePayload
{
    IReadOnlyList<WorkflowSourceRef> SourceRefs { get; }
}
