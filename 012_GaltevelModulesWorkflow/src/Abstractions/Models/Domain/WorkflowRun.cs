/*
 * Declares the WorkflowRun record among the workflow domain models.
 */
namespace Galtevel.Modules.Workflow.Abstractions.Models.Domain;

public sealed record WorkflowRun;
