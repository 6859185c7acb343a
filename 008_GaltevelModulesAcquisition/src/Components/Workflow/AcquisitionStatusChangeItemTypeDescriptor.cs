/*
 * Declares the "item.acquisition.statusChange" item type backed by
 * AcquisitionStatusChangedPayload; the trigger emits items under this same string.
 */
using Galtevel.Modules.Workflow.Abstractions.Components;

namespace Galtevel.Modules.Acquisition.Components.Workflow;

public class AcquisitionStatusChangeItemTypeDescriptor : IWorkflowItemTypeDescriptor
{
    public string ItemType => "item.acquisition.statusChange";
    public string DisplayName => "Acquisition status change";
    public Type ClrType => typeof(AcquisitionStatusChangedPayload);
}
