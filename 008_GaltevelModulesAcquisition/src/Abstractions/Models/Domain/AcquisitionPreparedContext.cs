using Galtevel.Modules.Workflow.Abstractions.Models.Domain;

namespace Galtevel.Modules.Acquisition.Abstractions.Models.Domain;

/// <summary>
/// Captures the indexed binding values a recipe run carries through prepare. Surfaced
/// via <c>AcquisitionRecipeResolveResult.PreparedContext</c> for UI consumption (e.g. the
/// Acquisitions page's "prepared context" panel).
/// </summary>
public sealed record AcquisitionPreparedContext
{
    /// <summary>
    /// Recipe-binding values keyed by the recipe-local display token (e.g. <c>"RawUrl"</c>,
    /// <c>"Title"</c>, <c>"MediaUrl"</c>). Existing UI consumers expect this exact shape.
    /// </summary>
    public IReadOnlyDictionary<string, string> Variables { get; init; } =
        new Dictionary<string, string>();

    /// <summary>Descriptors written by prepare; downstream activities read back by name.</summary>
    public IReadOnlyList<WorkflowSourceRef> SourceRefs { get; init; } =
        Array.Empty<WorkflowSourceRef>();
}
