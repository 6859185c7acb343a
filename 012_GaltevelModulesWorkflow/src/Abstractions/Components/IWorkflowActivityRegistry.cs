/*
 * Activity lookup by kind: Get gives null for an unknown kind, and TryGet reports it by returning
 * false.
 */
using System.Diagnostics.CodeAnalysis;

namespace Galtevel.Modules.Workflow.Abstractions.Components;

public interface IWorkflowActivityRegistry
{
    IWorkflowActivity? Get(string kind);
    bool TryGet(string kind, [NotNullWhen(true)] out IWorkflowActivity? activity);
}
