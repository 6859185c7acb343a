namespace Galtevel.Modules.Workflow.Artifacts;

public sealed record ArtifactManifestEntry(string RelativePath, long Length, string Sha256);

public enum ArtifactLocationState
{
    Available,
    Committed,
    Unavailable,
    Missing,
    Corrupt
}

public enum ArtifactOperationState
{
    Planned,
    Running,
    Committed,
    Failed,
    Abandoned
}

public enum ArtifactClaimStatus
{
    PublicationPending
}
