namespace Galtevel.Modules.Workflow.Abstractions.Components;

/// <summary>Starts workflows from a module's events.</summary>
public interface IWorkflowTrigger
{
    Type PayloadType { get; }
}

/// <summary>Describes one kind of item that flows between activities.</summary>
public interface IWorkflowItemTypeDescriptor
{
}
