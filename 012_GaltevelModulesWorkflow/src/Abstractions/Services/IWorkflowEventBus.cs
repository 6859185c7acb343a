namespace Galtevel.Modules.Workflow.Abstractions.Services;

/// <summary>Hands a module's event to the enabled workflows whose trigger matches it.</summary>
public interface IWorkflowEventBus
{
    /// <summary>Returns the ids of the runs started.</summary>
    Task<IReadOnlyList<int>> PublishAsync(string triggerKind, object payload, CancellationToken ct = default);
}
