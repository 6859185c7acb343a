using Galtevel.Modules.Workflow.Artifacts;

namespace Galtevel.Modules.Acquisition.Abstractions.Models.Domain;

/// <summary>
/// Per-stage delivery settings. Persisted on
/// <c>AcquisitionStageConfig(Kind=Delivery).ConfigJson</c> by the WorkflowEditor page.
/// Used to materialise the per-task folder tree onto disk.
/// </summary>
public sealed record AcquisitionDeliverySettings
{
    /// <summary>Mount-point or absolute path under which every task tree is rooted.</summary>
    public string RootDirectory { get; init; } = "";

    /// <summary>
    /// Task-level directory name template. Subset of: <c>{Title} {TaskId} {MakerName}
    /// {AuthorName} {Date}</c>. Substitution happens at resolve time.
    /// </summary>
    public string DirectoryTemplate { get; init; } = "{Title} [A{TaskId}]";

    /// <summary>
    /// Part-level subdirectory name template — relative to the task directory.
    /// Subset of: <c>{PartId} {PartIndex} {PartTitle} {PartKind} {Title} {TaskId}
    /// {Date}</c>.
    /// </summary>
    public string PartDirectoryTemplate { get; init; } = "{PartTitle} [{PartId}]";

    /// <summary>Optional artifact delivery policy; omitted from JSON when null.</summary>
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public ArtifactDeliveryPolicy? ContentLayout { get; init; }
}

/// <summary>
/// Resolved delivery folder tree for a single task: the settings it was resolved from,
/// the task directory and one directory per part.
/// </summary>
public sealed record AcquisitionDeliveryLayout
{
    /// <summary>
    /// Format version; stays 1 when a stored payload lacks the field, since the initializer runs
    /// before deserialization assigns properties.
    /// </summary>
    public int Version { get; init; } = 1;

    /// <summary>Settings the layout was resolved from.</summary>
    public AcquisitionDeliverySettings Settings { get; init; } = new();

    public int TaskId { get; init; }

    /// <summary>
    /// Defaults to empty rather than null, so string handling needs no null guard.
    /// </summary>
    public string RootDirectory { get; init; } = "";

    /// <summary>
    /// Result of substituting Settings.DirectoryTemplate; with the default template, Title "Foo"
    /// and TaskId 42 give "Foo [A42]".
    /// </summary>
    public string TaskDirectory { get; init; } = "";

    /// <summary>Part directories keyed by part id.</summary>
    public Dictionary<string, string> PartDirectories { get; init; } = new();
}
