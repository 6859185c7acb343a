/*
 * Checks a workflow definition against the trigger and activity registries and collects every
 * problem rather than stopping at the first. An empty error list means the definition is valid.
 */
using Galtevel.Modules.Workflow.Abstractions.Components;
using Galtevel.Modules.Workflow.Abstractions.Models.Domain;
using Galtevel.Modules.Workflow.Abstractions.Models.View;
using Galtevel.Modules.Workflow.Abstractions.Services;

namespace Galtevel.Modules.Workflow.Services;

/// <summary>A definition is valid when its trigger (other than "manual") and every activity kind are registered.</summary>
public sealed class WorkflowValidationService(IWorkflowTriggerRegistry triggers, IWorkflowActivityRegistry activities) : IWorkflowValidationService
{
    public WorkflowValidationResult Validate(WorkflowDefinition definition)
    {
        var errors = new List<string>();
        // "manual" needs no registry entry. Any other kind must be registered.
        if (definition.TriggerKind != "manual" && !triggers.TryGet(definition.TriggerKind, out _))
            errors.Add($"Unknown trigger kind '{definition.TriggerKind}'.");
        if (definition.Activities.Count == 0) errors.Add("A workflow needs at least one activity.");
        // Each unknown activity adds its own error, so a kind that is used twice is reported
        // twice.
        errors.AddRange(definition.Activities.Where(a => !activities.TryGet(a.Kind, out _))
            .Select(a => $"Unknown activity kind '{a.Kind}'."));
        return new WorkflowValidationResult { Errors = errors };
    }
}
