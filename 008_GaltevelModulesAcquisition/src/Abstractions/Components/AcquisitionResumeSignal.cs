using Galtevel.Modules.Acquisition.Abstractions.Models.Domain.Constants;

namespace Galtevel.Modules.Acquisition.Abstractions.Components;

/// <summary>
/// Payload used to resume a suspended download task.
/// It holds the reason the task was waiting and a JSON payload
/// that tells the consumer how to interpret the resume.
/// </summary>
public record AcquisitionResumeSignal(
    AcquisitionWaitReason Reason,
    string PayloadJson);
