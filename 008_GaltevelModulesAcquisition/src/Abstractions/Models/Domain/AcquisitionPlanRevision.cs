/*
 * Immutable record of one numbered acquisition plan revision, holding the plan, its workflow
 * source references, a creation time and an optional reason, previous run id and evidence.
 */
using System.Text.Json.Serialization;
using Galtevel.Modules.Workflow.Abstractions.Models.Domain;
using Newtonsoft.Json.Converters;

namespace Galtevel.Modules.Acquisition.Abstractions.Models.Domain;

/// <summary>
/// Newtonsoft.Json writes CreatedAt as ISO 8601 text, while System.Text.Json leaves out each of the
/// four optional members whenever it is null.
/// </summary>
public sealed record AcquisitionPlanRevision(
    int Revision,
    AcquisitionPlan Plan,
    IReadOnlyList<WorkflowSourceRef> SourceRefs,
    [property: Newtonsoft.Json.JsonConverter(typeof(IsoDateTimeConverter))]
    DateTime CreatedAt,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string? Reason = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    int? PreviousRunId = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    IReadOnlyList<AcquisitionPlanArtifactEvidence>? ArtifactEvidence = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    AcquisitionPlanSourceRevisionEvidence? SourceRevision = null);
