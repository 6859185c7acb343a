namespace Galtevel.Modules.Acquisition.Abstractions.Models.Domain.Constants;

public enum AcquisitionLeadKind
{
}

public enum AcquisitionStatus
{
}

public enum AcquisitionWaitReason
{
}

public enum AcquisitionDriveKind
{
    Unknown
}
