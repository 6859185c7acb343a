/*
 * Point-in-time runtime status of an activity: capability, stage, progress, byte counts, speed and
 * time remaining. Each field is nullable and init-only, so a reporter fills in only what it knows.
 */
using Galtevel.Modules.Workflow.Abstractions.Models.Domain;

namespace Galtevel.Modules.Workflow.Abstractions.Components;

public sealed record WorkflowActivityRuntimeSnapshot
{
    public WorkflowCapabilityRuntime? Capability { get; init; }
    public string? Stage { get; init; }
    public double? Progress { get; init; }
    public string? ProgressScope { get; init; }
    public long? CompletedBytes { get; init; }
    public long? TotalBytes { get; init; }
    public double? SpeedBytesPerSecond { get; init; }
    public long? EstimatedRemainingSeconds { get; init; }
}
