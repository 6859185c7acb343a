/*
 * Item type registry exposing all descriptors, plus a lookup by item type key that reports misses.
 */
using System.Diagnostics.CodeAnalysis;

namespace Galtevel.Modules.Workflow.Abstractions.Components;

public interface IWorkflowItemTypeRegistry
{
    IReadOnlyList<IWorkflowItemTypeDescriptor> All { get; }
    bool TryGet(string itemType, [NotNullWhen(true)] out IWorkflowItemTypeDescriptor? descriptor);
}
