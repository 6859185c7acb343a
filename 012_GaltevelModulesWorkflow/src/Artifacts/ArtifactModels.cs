using System.Text.Json.Serialization;

namespace Galtevel.Modules.Workflow.Artifacts;

/// <summary>
/// Directories is optional; null means the manifest lists no directories beyond its entries.
/// </summary>
public sealed record ArtifactManifest(
    IReadOnlyList<ArtifactManifestEntry> Entries,
    string Fingerprint,
    IReadOnlyList<string>? Directories = null);

public sealed record ArtifactValidation(ArtifactLocationState State, string? Message = null)
{
    /// <summary>
    /// True only for the Available state; every other state, with or without a Message, reads as
    /// unavailable.
    /// </summary>
    public bool Available => State == ArtifactLocationState.Available;
}

/// <summary>
/// Restartable and AllowRetry both default to true, so a request that omits them opts in to both.
/// </summary>
public sealed record ArtifactOperationRequest(
    string OperationKey,
    string? IntentKey,
    string Kind,
    string InputFingerprint,
    bool Restartable = true,
    bool AllowRetry = true);

/// <summary>
/// A lease pairs the operation id with a token, so holding the id alone is not the same as holding
/// the lease.
/// </summary>
public sealed record ArtifactOperationLease(string OperationId, string Token);

/// <summary>
/// StartedNewAttempt is excluded from JSON, so a deserialized claim always reports false for it.
/// </summary>
public sealed record ArtifactOperationClaim(
    ArtifactClaimStatus Status,
    string? OperationId,
    ArtifactOperationLease? Lease = null,
    ArtifactRecord? Artifact = null,
    [property: JsonIgnore] bool StartedNewAttempt = false);

/// <param name="Directories">
/// Relative directories that belong with <paramref name="Files"/> when <paramref name="RootDirectory"/>
/// itself must remain owned by the duplication manager. This lets a producer commit several
/// root-relative subdirectories atomically instead of making each one its own artifact.
/// </param>
/// <param name="CreateMetadata">
/// Builds the artifact metadata from the immutable manifest computed from the exact staged bytes.
/// Producers that must commit a content-describing manifest atomically use this instead of
/// registering once with an empty manifest and then updating it in a failable second pass.
/// </param>
public sealed record ArtifactRegistration(
    string RootDirectory,
    IReadOnlyList<string> Files,
    string Kind = "files",
    bool Managed = false,
    IReadOnlyList<string>? ParentArtifactIds = null,
    string? MetadataJson = null,
    string? ExpectedManifestFingerprint = null,
    IReadOnlyList<string>? Directories = null,
    [property: JsonIgnore] Func<ArtifactManifest, string>? CreateMetadata = null)
{
    /// <summary>
    /// Files that are known complete and byte-exact even before they are downloaded by Workflow,
    /// such as verified temporary packages. When supplied, this exact set replaces filesystem
    /// enumeration instead of being combined with it.
    /// </summary>
    [JsonIgnore]
    public ArtifactManifest? VerifiedDownloadFiles { get; init; }
}
