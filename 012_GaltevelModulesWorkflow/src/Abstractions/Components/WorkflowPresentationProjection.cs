/*
 * Immutable records hold display data for a capability, namely its id, name, optional localisation
 * key, status and parallelism limit, and for one timed observation of a transfer's progress and
 * byte counts.
 */
using Galtevel.Modules.Workflow.Abstractions.Models.Domain;
using Galtevel.Modules.Workflow.Abstractions.Models.Domain.Constants;

namespace Galtevel.Modules.Workflow.Abstractions.Components;

public sealed record WorkflowCapabilityRuntime(
    string Id,
    string DisplayName,
    string? DisplayNameKey = null,
    string? Status = null,
    string? WaitReason = null,
    string? ExecutionPolicy = null,
    int? MaximumParallelism = null);

/// <summary>
/// This record is not sealed, so other records can derive from it. ObservedAt stamps the reading,
/// and the speed and stage default to null when they are omitted.
/// </summary>
public record WorkflowRuntimeTransferSnapshot(
    string Id,
    string ParentId,
    int? WorkflowRunId,
    string Status,
    double? Progress,
    long? CompletedBytes,
    long? TotalBytes,
    DateTimeOffset ObservedAt,
    string ProblemCode,
    double? SpeedBytesPerSecond = null,
    string? Stage = null);
