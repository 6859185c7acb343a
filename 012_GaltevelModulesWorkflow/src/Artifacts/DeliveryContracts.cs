/*
 * Immutable records carry the outcome of laying out an artifact for delivery. A preview and a
 * versioned proof both hold the source-to-target file and directory mappings, the policy and
 * fingerprints, but only the preview keeps the output manifest and the removed directories.
 */
namespace Galtevel.Modules.Workflow.Artifacts;

public sealed record ArtifactDeliveryPathMapping(
    string SourceRelativePath,
    string TargetRelativePath);

public sealed record ArtifactDeliveryLayoutPreview(
    string InputArtifactId,
    string InputFingerprint,
    ArtifactDeliveryPolicy Policy,
    bool Changed,
    IReadOnlyList<ArtifactDeliveryPathMapping> FileMappings,
    IReadOnlyList<ArtifactDeliveryPathMapping> DirectoryMappings,
    IReadOnlyList<string> RemovedDirectories,
    ArtifactManifest OutputManifest,
    string ProjectionFingerprint,
    IReadOnlyList<string>? RemovedGeneratedDirectories = null,
    string? CollapsedAuthorRootDirectory = null);

public sealed record ArtifactDeliveryLayoutProof(
    int Version,
    string InputArtifactId,
    string InputFingerprint,
    ArtifactDeliveryPolicy Policy,
    string OutputFingerprint,
    string ProjectionFingerprint,
    IReadOnlyList<ArtifactDeliveryPathMapping> FileMappings,
    IReadOnlyList<ArtifactDeliveryPathMapping> DirectoryMappings);

/// <summary>
/// Names one directory under a storage root for an owner, given by kind and id, and a role.
/// </summary>
public sealed record ArtifactDirectoryScope(
    string OwnerKind,
    string OwnerId,
    string Role,
    string StorageRoot,
    string Directory);
