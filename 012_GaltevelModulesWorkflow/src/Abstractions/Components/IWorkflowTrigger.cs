namespace Galtevel.Modules.Workflow.Abstractions.Components;

/// <summary>Starts workflows from a module's events.</summary>
public interface IWorkflowTrigger
{
    /// <summary>Stable id definitions name in their TriggerKind.</summary>
    string Kind { get; }
    string DisplayName { get; }
    Type PayloadType { get; }
    bool Matches(object payload, string? triggerFilterJson);
    IReadOnlyList<object> ExtractItems(object payload);
}

/// <summary>Describes one kind of item that flows between activities.</summary>
public interface IWorkflowItemTypeDescriptor
{
    string ItemType { get; }
    string DisplayName { get; }
    Type ClrType { get; }
}
