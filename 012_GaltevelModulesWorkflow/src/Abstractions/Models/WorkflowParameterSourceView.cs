namespace Galtevel.Modules.Workflow.Abstractions.Models;

/// <summary>
/// Display view of a parameter and the source its value comes from.
/// </summary>
public sealed record WorkflowParameterSourceView
{
    public required string Key { get; init; }

    public required string Type { get; init; }

    public required string Source { get; init; }

    /// <summary>
    /// Lets a parameter with no value be told apart from one whose DisplayValue is null.
    /// </summary>
    public bool HasValue { get; init; }

    public bool Sensitive { get; init; }

    /// <summary>
    /// Nullable, so it may be null even when HasValue is true.
    /// </summary>
    public string? DisplayValue { get; init; }
}
