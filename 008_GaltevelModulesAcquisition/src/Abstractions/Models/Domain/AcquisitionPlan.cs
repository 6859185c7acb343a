/*
 * Immutable record describing one acquisition plan, serialized with System.Text.Json. Optional
 * members are left out of the JSON when they are null or at their type default, so a written plan
 * stays small.
 */
using System.Text.Json.Serialization;
using Galtevel.Modules.Workflow.Artifacts;

namespace Galtevel.Modules.Acquisition.Abstractions.Models.Domain;

public sealed record AcquisitionPlan
{
    /// <summary>
    /// A false value is omitted from the JSON, and an absent property reads back as false.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool PublishRetainedFiles { get; init; }

    public int Version { get; init; } = 1;
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ExtractionLayout { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? DownloadLayout { get; init; }

    public string Title { get; init; } = "";
    public string OutputDirectory { get; init; } = "";
    public string Delivery { get; init; } = "files";
    public AcquisitionDeliveryLayout DeliveryLayout { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public AcquisitionStageDirectories? StageDirectories { get; init; }
    public ArtifactStoragePolicy StoragePolicy { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool AdaptiveFileProcessing { get; init; }

    /// <summary>
    /// WhenWritingDefault compares against int's default of 0, not the initializer of 3, so a value
    /// of 3 is still written and only 0 is omitted.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public int AdaptiveFileProcessingMaxIterations { get; init; } = 3;

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? AdaptiveFileProcessingContext { get; init; }

    public List<string> SourceProviderPriority { get; init; } = [];
    public List<AcquisitionPlanPart> Parts { get; init; } = [];
    public List<AcquisitionCoverCandidate> CoverCandidates { get; init; } = [];
}
