/*
 * Immutable record that points to an artifact and operation from an earlier run of a task, with a
 * fingerprint.
 */
using System.Text.Json.Serialization;

namespace Galtevel.Modules.Acquisition.Abstractions.Models.Domain;

public sealed record AcquisitionPlanArtifactInput(
    int TaskId,
    int PreviousRunId,
    string ArtifactId,
    string OperationId,
    string Fingerprint)
{
    /// <summary>
    /// Null is left out of written JSON, so only an explicit true or false appears.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? ManualDownload { get; init; }
}
