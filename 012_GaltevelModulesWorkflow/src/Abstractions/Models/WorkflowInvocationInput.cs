using System.Collections.Generic;
using System.Text.Json;

namespace Galtevel.Modules.Workflow.Abstractions.Models;

/// <summary>
/// Per-call parameter inputs that ride alongside a workflow run, scoped to a single run.
/// </summary>
public sealed record WorkflowInvocationInput
{
    /// <summary>Defaults the caller supplies for this run.</summary>
    public IReadOnlyDictionary<string, JsonElement>? CallerDefaults { get; init; }

    /// <summary>Per-run overrides.</summary>
    public IReadOnlyDictionary<string, JsonElement>? Overrides { get; init; }
}
