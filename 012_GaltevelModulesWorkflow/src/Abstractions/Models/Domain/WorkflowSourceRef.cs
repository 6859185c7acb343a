namespace Galtevel.Modules.Workflow.Abstractions.Models.Domain;

/// <summary>
/// Optional forward link from a workflow step to the business entity it touched.
/// </summary>
public sealed record WorkflowSourceRef(
    string Module,
    string EntityKind,
    string EntityId,
    string? Revision = null,
    string? ResultKey = null);
