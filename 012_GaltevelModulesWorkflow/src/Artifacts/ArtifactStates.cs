namespace Galtevel.Modules.Workflow.Artifacts;

public sealed record ArtifactManifestEntry(string RelativePath, long Length, string Sha256);

public enum ArtifactLocationState
{
    Available,
    Unavailable,
    Missing,
    Corrupt,
    Quarantined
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
    /// <summary>The caller holds a new lease on the operation.</summary>
    Claimed,
    /// <summary>The operation already committed an artifact that still validates.</summary>
    Committed,
    /// <summary>Another owner holds a live lease.</summary>
    PublicationPending,
    /// <summary>The operation failed and the request does not allow a retry, or the expected attempt did not match.</summary>
    Refused
}
