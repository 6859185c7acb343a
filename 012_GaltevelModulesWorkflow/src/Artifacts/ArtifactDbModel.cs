/*
 * Persists one artifact: its producing operation, root location, manifest and fingerprint as text,
 * location state and optional metadata JSON.
 */
using System.ComponentModel.DataAnnotations;

namespace Galtevel.Modules.Workflow.Artifacts;

public sealed class ArtifactDbModel
{
    [Key] public string Id { get; set; } = "";
    public string OperationId { get; set; } = "";
    public string Kind { get; set; } = "files";
    public string RootPath { get; set; } = "";
    /// <summary>True when <see cref="RootPath" /> is an AppData reference.</summary>
    public bool RootIsAppData { get; set; }
    /// <summary>
    /// Optional second root, carrying its own AppData flag like RootPath.
    /// </summary>
    public string? QuarantineSourceRootPath { get; set; }
    public bool QuarantineSourceRootIsAppData { get; set; }
    public string ManifestJson { get; set; } = "";
    public string Fingerprint { get; set; } = "";
    public ArtifactLocationState State { get; set; } = ArtifactLocationState.Available;
    public bool Managed { get; set; }
    public string? MetadataJson { get; set; }
    /// <summary>
    /// Both timestamps default to UTC at construction; nothing in this class refreshes UpdatedAt.
    /// </summary>
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
}
