namespace Galtevel.Modules.Workflow.Abstractions.Models.View;

public sealed record WorkflowValidationResult;
