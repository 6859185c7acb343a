/*
 * Stores one parent-to-child edge between artifact ids, so several parents take one row each.
 */
using System.ComponentModel.DataAnnotations;

namespace Galtevel.Modules.Workflow.Artifacts;

public sealed class ArtifactLineageDbModel
{
    [Key] public string Id { get; set; } = "";
    public string ParentArtifactId { get; set; } = "";
    public string ChildArtifactId { get; set; } = "";
}
