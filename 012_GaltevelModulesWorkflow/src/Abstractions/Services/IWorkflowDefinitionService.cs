/*
 * Definition service: list all definitions, fetch one (null when missing), or add one and return
 * what was stored.
 */
using Galtevel.Modules.Workflow.Abstractions.Models.Domain;
using Galtevel.Modules.Workflow.Abstractions.Models.Input;

namespace Galtevel.Modules.Workflow.Abstractions.Services;

public interface IWorkflowDefinitionService
{
    Task<List<WorkflowDefinition>> GetAll();
    Task<WorkflowDefinition?> Get(int id);
    Task<WorkflowDefinition> Add(WorkflowDefinitionDetailAddInputModel model);
}
