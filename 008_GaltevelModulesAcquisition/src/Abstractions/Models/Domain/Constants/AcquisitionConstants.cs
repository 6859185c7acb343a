/*
 * AcquisitionDriveKind has one member, Unknown, which is also its zero default.
 */
namespace Galtevel.Modules.Acquisition.Abstractions.Models.Domain.Constants;

public enum AcquisitionDriveKind
{
    Unknown
}
