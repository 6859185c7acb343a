using System.Text.Json;

namespace Galtevel.Modules.Workflow.Artifacts;

/// <summary>Compact artifact metadata visible to workflow parameter providers and projections.</summary>
public sealed record ArtifactRecord(
    string Id,
    string OperationId,
    string Kind,
    string RootDirectory,
    IReadOnlyList<string> Files,
    ArtifactManifest Manifest,
    string? Fingerprint,
    ArtifactLocationState State,
    bool Managed,
    IReadOnlyList<string>? ParentArtifactIds,
    string? MetadataJson);
