/*
 * Trigger lookup by kind; false means no trigger has that kind.
 */
using System.Diagnostics.CodeAnalysis;

namespace Galtevel.Modules.Workflow.Abstractions.Components;

public interface IWorkflowTriggerRegistry
{
    bool TryGet(string kind, [NotNullWhen(true)] out IWorkflowTrigger? trigger);
}
