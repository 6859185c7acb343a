/*
 * Describes one action offered on a run. By default it requires a preview but no input, and it has
 * no disabled reason.
 */
namespace Galtevel.Modules.Workflow.Abstractions.Components;

public sealed record WorkflowRunActionDescriptor(
    string Id,
    string CapabilityId,
    WorkflowRunActionMode Mode,
    string DisplayName,
    string? DisplayNameKey = null,
    string? NodeId = null,
    bool RequiresPreview = true,
    bool RequiresInput = false,
    string? DisabledReason = null);
