using Galtevel.Modules.Acquisition.Abstractions.Models.Domain;

namespace Galtevel.Service.Components.SourceAvailability;

/// <summary>
/// One source of an acquisition as a probe found it. Status: available, unavailable, unknown or
/// unsupported; Probe names the probe that checked it. Override is the confirmation an applied
/// batch recorded on the source, if any.
/// </summary>
public sealed record SourceAvailabilityRow(int AcquisitionId, string SourceId, string Url, string SourceFingerprint,
    string? Probe, string Status, string? Detail, string? ResolvedUrl,
    AcquisitionSourceAvailabilityOverride? Override);

public sealed record SourceAvailabilityPreviewInput(IReadOnlyList<int>? AcquisitionIds);

/// <summary>A previewed batch; AppliedAt is set once it has been applied.</summary>
public sealed record SourceAvailabilityBatchView(string Id, DateTime CreatedAt, DateTime? AppliedAt,
    IReadOnlyList<SourceAvailabilityRow> Rows);

public sealed record SourceAvailabilityApplyInput(string BatchId);

/// <summary>
/// Confirmed: sources found available that now carry an override; Cleared: sources found
/// unavailable whose override was removed; Unchanged: the other rows (unknown, unsupported, or a
/// source no longer there).
/// </summary>
public sealed record SourceAvailabilityApplyResult(string BatchId, int Confirmed, int Cleared, int Unchanged);
