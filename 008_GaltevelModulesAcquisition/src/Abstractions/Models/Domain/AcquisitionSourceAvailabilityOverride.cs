namespace Galtevel.Modules.Acquisition.Abstractions.Models.Domain;

/// <summary>
/// Domain-level, auditable confirmation for exactly one verified available source
/// associated with one task-local part-source fingerprint.
/// </summary>
public sealed record AcquisitionSourceAvailabilityOverride(
    int TaskId,
    string SourceFingerprint,
    string ResolvedSourceFingerprint,
    DateTimeOffset ConfirmedAt);
