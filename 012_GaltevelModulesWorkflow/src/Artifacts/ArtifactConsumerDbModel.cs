/*
 * Persisted consumer row for an artifact operation: a time-bounded lease, an optional durable
 * owner pair, and a release time once released.
 */
using System.ComponentModel.DataAnnotations;

namespace Galtevel.Modules.Workflow.Artifacts;

public sealed class ArtifactConsumerDbModel
{
    [Key] public string Id { get; set; } = "";
    public string OperationId { get; set; } = "";
    public string ConsumerKey { get; set; } = "";
    public string? OwnerKind { get; set; }
    public string? OwnerId { get; set; }
    public DateTime LeaseUntil { get; set; }
    public DateTime? ReleasedAt { get; set; }
}
