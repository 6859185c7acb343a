/*
 * Declares immutable records: a link with optional access code, archive password, drive kind and
 * extraction plan JSON, plus a purchase entry.
 */
using Galtevel.Modules.Acquisition.Abstractions.Models.Domain.Constants;

namespace Galtevel.Modules.Acquisition.Abstractions.Models.Domain;

public record AcquisitionLink(
    string Url,
    string? AccessCode = null,
    string? ArchivePassword = null,
    AcquisitionDriveKind DriveKind = AcquisitionDriveKind.Unknown,
    string? ExtractionPlanJson = null);

/// <summary>
/// Read from stored JSON with web (camelCase) options; malformed JSON yields an empty list.
/// </summary>
public record PurchaseRecord(
    decimal Price,
    DateTime PurchasedAt,
    string Where);
