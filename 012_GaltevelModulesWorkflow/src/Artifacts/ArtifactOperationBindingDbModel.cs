/*
 * Defines a record keyed by Id that links an owner, given by kind and id, and a named slot to an
 * operation id; every string defaults to empty.
 */
using System.ComponentModel.DataAnnotations;

namespace Galtevel.Modules.Workflow.Artifacts;

public sealed class ArtifactOperationBindingDbModel
{
    [Key]
    public string Id { get; set; } = "";
    public string OwnerKind { get; set; } = "";
    public string OwnerId { get; set; } = "";
    public string Slot { get; set; } = "";
    public string OperationId { get; set; } = "";
}
