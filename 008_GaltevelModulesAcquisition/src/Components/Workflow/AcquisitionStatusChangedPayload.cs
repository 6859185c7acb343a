using Galtevel.Modules.Acquisition.Abstractions.Models.Domain.Constants;

namespace Galtevel.Modules.Acquisition.Components.Workflow;

/// <summary>What the acquisition status trigger hands to matching workflows.</summary>
public sealed record AcquisitionStatusChangedPayload
{
    public AcquisitionStatus Status { get; init; }
}
