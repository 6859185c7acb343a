/*
 * Valid exactly when no error message has been collected.
 */
namespace Galtevel.Modules.Workflow.Abstractions.Models.View;

public sealed record WorkflowValidationResult
{
    public List<string> Errors { get; init; } = [];
    public bool IsValid => Errors.Count == 0;
}
