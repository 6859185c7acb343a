using Galtevel.Modules.Workflow.Artifacts;

namespace Galtevel.Modules.Acquisition.Abstractions.Models.Domain;

/// <summary>
/// Fingerprint of a successful, disposable awareness artifact used by one immutable candidate revision.
/// </summary>
public sealed record AcquisitionPlanArtifactEvidence(
    string PartId,
    string ArtifactId,
    string OperationId,
    string Kind,
    string RootDirectory,
    string Fingerprint,
    ArtifactManifest Manifest);
