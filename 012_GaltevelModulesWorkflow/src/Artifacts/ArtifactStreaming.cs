namespace Galtevel.Modules.Workflow.Artifacts;

/// <summary>
/// Describes how a produced folder is delivered; Version lets recorded policies be told apart if
/// the defaults change.
/// </summary>
public sealed record ArtifactDeliveryPolicy
{
    public int Version { get; init; } = 1;
    /// <summary>
    /// On by default, so generated framing directories are left out of delivered paths unless
    /// turned off.
    /// </summary>
    public bool RemoveGeneratedDirectories { get; init; } = true;
    /// <summary>
    /// Off by default; when set, a single top-level directory is folded away so its contents sit at
    /// the delivery root.
    /// </summary>
    public bool CollapseSingleRootDirectory { get; init; }
}

/// <summary>One lossless transmission item. Generated directories are unmaterialized framing, not resource paths.</summary>
public sealed record ArtifactDirectoryEntry(
    string RelativePath,
    bool IsDirectory,
    IReadOnlyList<string> GeneratedAncestors);

/// <summary>Durable resource-path view of an imported directory's authored empty/non-empty boundaries.</summary>
public sealed record ArtifactDirectoryProvenance(
    int Version,
    string ManifestFingerprint,
    IReadOnlyList<ArtifactDirectoryEntry> Entries);
