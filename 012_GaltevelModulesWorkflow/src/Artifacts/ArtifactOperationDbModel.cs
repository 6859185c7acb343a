/*
 * Persists one artifact operation: the intent key it is resolved by, its input fingerprint, lease
 * holder, token and expiry, output artifact id, error text and state.
 */
using System.ComponentModel.DataAnnotations;

namespace Galtevel.Modules.Workflow.Artifacts;

public sealed class ArtifactOperationDbModel
{
    [Key] public string Id { get; set; } = "";
    public string IntentKey { get; set; } = "";
    public string Kind { get; set; } = "";
    public string InputFingerprint { get; set; } = "";
    public bool Restartable { get; set; }
    /// <summary>
    /// All three lease fields are nullable, and nothing here requires them to be set together.
    /// </summary>
    public string? LeaseOwner { get; set; }
    public string? LeaseToken { get; set; }
    public DateTime? LeaseUntil { get; set; }
    public string? OutputArtifactId { get; set; }
    public string? Error { get; set; }
    /// <summary>Claim sequence used for attempt-bound continuation and failed reopening.</summary>
    public int Attempt { get; set; }
    /// <summary>
    /// New rows start Planned, with UpdatedAt set to construction-time UTC.
    /// </summary>
    public ArtifactOperationState State { get; set; } = ArtifactOperationState.Planned;
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
}
