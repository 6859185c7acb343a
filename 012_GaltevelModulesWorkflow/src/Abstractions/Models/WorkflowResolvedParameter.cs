namespace Galtevel.Modules.Workflow.Abstractions.Models;

/// <summary>
/// One resolved parameter value plus the source it came from.
/// </summary>
public sealed record WorkflowResolvedParameter
{
    /// <summary>Workflow-side key.</summary>
    public required string Key { get; init; }

    /// <summary>Workflow-side type tag.</summary>
    public required string Type { get; init; }

    /// <summary>The effective value used for this run.</summary>
    public required System.Text.Json.JsonElement Value { get; init; }

    /// <summary>Where the value came from.</summary>
    public required string Source { get; init; }

    /// <summary>True when the value is sensitive.</summary>
    public bool Sensitive { get; init; }

    /// <summary>True when the value should appear in the run display.</summary>
    public bool DisplayInRun { get; init; }
}
