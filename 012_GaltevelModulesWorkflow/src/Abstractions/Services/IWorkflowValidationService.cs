/*
 * Checks a domain definition and returns a result holding any error messages.
 */
using Galtevel.Modules.Workflow.Abstractions.Models.Domain;
using Galtevel.Modules.Workflow.Abstractions.Models.View;

namespace Galtevel.Modules.Workflow.Abstractions.Services;

public interface IWorkflowValidationService
{
    WorkflowValidationResult Validate(WorkflowDefinition definition);
}
