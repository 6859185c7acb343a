using System;
using System.Collections.Generic;

namespace Galtevel.Modules.Workflow.Abstractions.Models;

/// <summary>
/// Per-run record of the parameter values a workflow invocation actually received.
/// </summary>
public sealed record WorkflowInvocationSnapshot
{
    /// <summary>
    /// Defaults to an empty array rather than null, so a snapshot built without values can be
    /// enumerated directly.
    /// </summary>
    public IReadOnlyList<WorkflowResolvedParameter> Values { get; init; } = Array.Empty<WorkflowResolvedParameter>();
}
