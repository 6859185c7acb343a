/*
 * The registries index the injected triggers, activities and item types once, at construction, by
 * ordinal key; ToDictionary throws ArgumentException on a repeated key, so two registrations that
 * share a key make construction fail.
 */
using System.Diagnostics.CodeAnalysis;
using Galtevel.Modules.Workflow.Abstractions.Components;

namespace Galtevel.Modules.Workflow.Components;

/// <summary>The triggers the modules register, by kind; a later registration of a kind wins.</summary>
public sealed class WorkflowTriggerRegistry(IEnumerable<IWorkflowTrigger> triggers) : IWorkflowTriggerRegistry
{
    /// <summary>
    /// Keys are ordinal, so Manual and manual are separate kinds.
    /// </summary>
    private readonly Dictionary<string, IWorkflowTrigger> _byKind = triggers.ToDictionary(t => t.Kind, t => t, StringComparer.Ordinal);

    /// <summary>
    /// Returns false with a null out value for an unknown kind.
    /// </summary>
    public bool TryGet(string kind, [NotNullWhen(true)] out IWorkflowTrigger? trigger) => _byKind.TryGetValue(kind, out trigger);
}

/// <summary>The activities the modules register, by kind.</summary>
public sealed class WorkflowActivityRegistry(IEnumerable<IWorkflowActivity> activities) : IWorkflowActivityRegistry
{
    private readonly Dictionary<string, IWorkflowActivity> _byKind = activities.ToDictionary(a => a.Kind, a => a, StringComparer.Ordinal);

    /// <summary>
    /// Returns null for an unknown kind instead of throwing.
    /// </summary>
    public IWorkflowActivity? Get(string kind) => _byKind.GetValueOrDefault(kind);

    public bool TryGet(string kind, [NotNullWhen(true)] out IWorkflowActivity? activity) => _byKind.TryGetValue(kind, out activity);
}

/// <summary>The item types the modules register, by item type key.</summary>
public sealed class WorkflowItemTypeRegistry(IEnumerable<IWorkflowItemTypeDescriptor> descriptors) : IWorkflowItemTypeRegistry
{
    private readonly Dictionary<string, IWorkflowItemTypeDescriptor> _byType = descriptors.ToDictionary(d => d.ItemType, d => d, StringComparer.Ordinal);

    /// <summary>
    /// Builds a new list on every call; its order follows the dictionary's enumeration.
    /// </summary>
    public IReadOnlyList<IWorkflowItemTypeDescriptor> All => _byType.Values.ToList();

    public bool TryGet(string itemType, [NotNullWhen(true)] out IWorkflowItemTypeDescriptor? descriptor) => _byType.TryGetValue(itemType, out descriptor);
}
