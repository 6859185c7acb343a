/*
 * Both enums number from 1, so a zero default matches no named status or wait reason.
 */
namespace Galtevel.Modules.Acquisition.Abstractions.Models.Domain.Constants;

public enum AcquisitionStatus
{
    Pending = 1,
    Running = 2,
    Waiting = 3,
    Paused = 4,
    Completed = 5,
    Failed = 6,
    Cancelled = 7
}

/// <summary>Why a waiting acquisition waits.</summary>
public enum AcquisitionWaitReason
{
    Download = 1,
    UserConfirmation = 2,
    Storage = 3
}
