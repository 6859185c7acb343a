/*
 * Mutable domain view of an acquisition task: its identity, links to resource, collection, lead,
 * recipe and workflow run, plan progress, status with wait reason, and timestamps.
 */
using Galtevel.Modules.Acquisition.Abstractions.Models.Domain.Constants;

namespace Galtevel.Modules.Acquisition.Abstractions.Models.Domain;

/// <summary>Domain view of an acquisition task row.</summary>
public class AcquisitionTask
{
    public int Id { get; set; }
    public int? ResourceId { get; set; }
    public int? OriginResourceId { get; set; }
    public int? CollectionId { get; set; }
    public string? Title { get; set; }
    public string? BuilderId { get; set; }
    public string? Phase { get; set; }
    public int PlanRevision { get; set; }
    public AcquisitionLeadKind LeadKind { get; set; }
    public string? LeadValue { get; set; }
    public int? AcquisitionLeadId { get; set; }
    public int? RecipeDefinitionId { get; set; }
    public int? WorkflowRunId { get; set; }
    /// <summary>
    /// AcquisitionStatus starts at 1, so a new task holds the unnamed value 0 until Status is set.
    /// </summary>
    public AcquisitionStatus Status { get; set; }
    /// <summary>
    /// Null means no reason is recorded; named reasons start at 1.
    /// </summary>
    public AcquisitionWaitReason? WaitReason { get; set; }
    public string? TargetDirectory { get; set; }
    public string? Error { get; set; }
    /// <summary>
    /// Starts as an empty list, so a new task has no null here.
    /// </summary>
    public List<PurchaseRecord> Purchases { get; set; } = [];
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
    public DateTime? CompletedAt { get; set; }
    public DateTime? DeletedAt { get; set; }
    public DateTime? ExecutionStartedAt { get; set; }
    public DateTime? ExecutionCompletedAt { get; set; }
    public DateTime? WaitingSince { get; set; }
}
