using System.Text.Json.Serialization;

namespace Galtevel.Modules.Acquisition.Abstractions.Models.Domain;

/// <summary>
/// Immutable acceptance of one bindable source selected by an explicit human resolution.
/// <c>SelectedExecutionIdentity</c> is present for manual downloader-option grammars
/// and omitted for crawler part selections, preserving existing crawler bytes.
/// </summary>
public sealed record AcquisitionPlanSourceRevisionEvidence(
    string DecisionId,
    string PartId,
    string PreviousSourceId,
    string SelectedSourceId,
    string Evidence,
    string EvidenceVersion,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string? SelectedExecutionIdentity = null);
