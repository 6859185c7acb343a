/*
 * Declares the workflow item type "item.acquisition", shown as Acquisition and backed by
 * AcquisitionWorkItem as its CLR type.
 */
using Galtevel.Modules.Acquisition.Abstractions.Models.Domain;
using Galtevel.Modules.Workflow.Abstractions.Components;

namespace Galtevel.Modules.Acquisition.Components.Workflow;

public class AcquisitionItemTypeDescriptor : IWorkflowItemTypeDescriptor
{
    public string ItemType => "item.acquisition";
    public string DisplayName => "Acquisition";
    public Type ClrType => typeof(AcquisitionWorkItem);
}
