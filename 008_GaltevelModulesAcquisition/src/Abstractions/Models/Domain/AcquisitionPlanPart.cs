/*
 * Immutable plan entry for one part to acquire. It holds the candidate sources, which source is
 * selected and how, an optional storage policy and processing settings, and an optional earlier
 * artifact to continue from.
 */
using System.Text.Json.Serialization;
using Galtevel.Modules.Workflow.Artifacts;
using Galtevel.Modules.Workflow.Abstractions.Models.Domain;

namespace Galtevel.Modules.Acquisition.Abstractions.Models.Domain;

public sealed record AcquisitionPlanPart
{
    /// <summary>
    /// Defaults keep Id non-null and Sources an empty list when JSON omits them.
    /// </summary>
    public string Id { get; init; } = "";
    public string? Title { get; init; }
    public List<AcquisitionPlanSource> Sources { get; init; } = new();
    public string? SelectedSourceId { get; init; }
    /// <summary>
    /// Defaults to "manual" when not set.
    /// </summary>
    public string SelectionMode { get; init; } = "manual";

    public ArtifactStoragePolicyOverride? StoragePolicy { get; init; }

    public FileProcessingPlan? Processing { get; init; }
    public WorkflowSourceRef? ProcessingSource { get; init; }
    public string? AppliedProcessingRevisionId { get; init; }
    public AcquisitionPlanArtifactInput? ContinueFrom { get; init; }

    /// <summary>
    /// Null values here are left out of written JSON.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? UseAdaptiveAssessment { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? DeliveryProjectionFingerprint { get; init; }
}
