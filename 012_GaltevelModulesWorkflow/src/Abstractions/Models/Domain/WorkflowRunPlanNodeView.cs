/*
 * Lightweight record holding a node's id, kind, order number and notes.
 */
namespace Galtevel.Modules.Workflow.Abstractions.Models.Domain;

public sealed record WorkflowRunPlanNodeView(
    string NodeId,
    string Kind,
    int Order,
    string? Notes);
