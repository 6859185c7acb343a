namespace Galtevel.Modules.Workflow.Artifacts;

/// <summary>Receipt store for filesystem artifact operations.</summary>
public interface IArtifactOperationStore
{
    /// <summary>Resolves the artifact recorded for an application intent key.</summary>
    Task<ArtifactRecord?> ResolveAsync(string intentKey, CancellationToken ct = default);

    /// <summary>Resolves a concrete artifact identity.</summary>
    Task<ArtifactRecord?> ResolveByIdAsync(string artifactId, CancellationToken ct = default);

    /// <summary>Resolves a concrete artifact identity for active parameter materialization.</summary>
    Task<ArtifactRecord?> GetArtifactAsync(string artifactId, CancellationToken ct = default);

    /// <summary>Resolves an operation by its id.</summary>
    Task<ArtifactOperationDbModel?> GetOperationAsync(string operationId, CancellationToken ct = default);

    /// <summary>Claims a leased attempt of an operation request.</summary>
    Task<ArtifactOperationClaim> ClaimAsync(ArtifactOperationRequest request, string ownerId,
        TimeSpan leaseDuration, CancellationToken ct = default);

    /// <summary>Renews an operation lease.</summary>
    Task<bool> RenewAsync(ArtifactOperationLease lease, TimeSpan leaseDuration, CancellationToken ct = default);

    /// <summary>Commits the leased operation together with its registered artifact.</summary>
    Task<ArtifactRecord> CompleteAsync(ArtifactOperationLease lease, ArtifactRegistration registration,
        CancellationToken ct = default);

    /// <summary>Marks an operation as failed.</summary>
    /// <returns>True when the failure was recorded.</returns>
    Task<bool> FailAsync(ArtifactOperationLease lease, string error, bool outcomeUnknown = false,
        CancellationToken ct = default);

    /// <summary>Imports an already produced artifact as a completed operation.</summary>
    Task<ArtifactRecord> AdoptAsync(ArtifactOperationRequest request, ArtifactRegistration registration,
        string ownerId, CancellationToken ct = default);

    /// <summary>Attaches a time-bounded consumer lease to an operation.</summary>
    Task<bool> AttachConsumerAsync(string operationId, string consumerKey, TimeSpan leaseDuration,
        CancellationToken ct = default);

    /// <summary>Renews an existing consumer lease.</summary>
    Task<bool> RenewExistingConsumerAsync(string operationId, string consumerKey, TimeSpan leaseDuration,
        CancellationToken ct = default);

    /// <summary>Replaces a time-bounded consumer with a durable logical owner.</summary>
    Task<bool> PinConsumerAsync(string operationId, string consumerKey, string ownerKind, string ownerId,
        CancellationToken ct = default);

    /// <summary>Releases one consumer.</summary>
    Task ReleaseConsumerAsync(string operationId, string consumerKey, CancellationToken ct = default);

    /// <summary>True while an active consumer protects this operation's files.</summary>
    Task<bool> HasActiveConsumersAsync(string operationId, CancellationToken ct = default);

    /// <summary>Transitions an artifact to Quarantined.</summary>
    /// <returns>True only for the caller that won the transition.</returns>
    Task<bool> TryQuarantineAsync(string artifactId, CancellationToken ct = default);

    /// <summary>
    /// Moves an artifact to a new root and location state; a null root is passed through as given,
    /// so callers decide whether the stored path is kept or cleared.
    /// </summary>
    Task SetLocationAsync(string artifactId, string? rootDirectory, ArtifactLocationState state,
        CancellationToken ct = default);

    /// <summary>Serializes artifact-domain maintenance.</summary>
    Task<IAsyncDisposable> AcquireMaintenanceAsync(CancellationToken ct = default)
        => throw new NotSupportedException("This artifact store does not support workspace maintenance.");

    /// <summary>Serializes removal of an artifact's published files; by default the general maintenance lock is used.</summary>
    Task<IAsyncDisposable> AcquirePublishedFilesMaintenanceAsync(string artifactId, string root, string? fingerprint,
        IReadOnlyList<string> files, CancellationToken ct = default)
        => AcquireMaintenanceAsync(ct);

    /// <summary>
    /// True while any artifact is registered for at least one of these files; the default throws,
    /// so stores without workspace maintenance fail loudly instead of reporting no registrations.
    /// </summary>
    Task<bool> HasRegisteredFilesAsync(IReadOnlyList<string> files, CancellationToken ct = default)
        => throw new NotSupportedException("This artifact store does not support workspace maintenance.");

    /// <summary>True while another artifact is registered for any of these files.</summary>
    Task<bool> HasOtherRegisteredFilesAsync(IReadOnlyList<string> files, string excludedArtifactId,
        CancellationToken ct = default)
        => throw new NotSupportedException("This artifact store does not support permanent source cleanup.");

    /// <summary>
    /// Four-argument adapters ignore view IDs; store implementations must override them to preserve
    /// per-view source lifetime consent for artifact-view deletion.
    /// </summary>
    Task<bool> HasOtherRegisteredFilesAsync(IReadOnlyList<string> files, string excludedArtifactId,
        IReadOnlyList<string> excludedViewIds, CancellationToken ct = default)
        => HasOtherRegisteredFilesAsync(files, excludedArtifactId, ct);

    /// <summary>Resolves an artifact's root directory without exposing the full record to callers.</summary>
    async Task<string?> GetArtifactDirectoryAsync(string artifactId, CancellationToken ct = default)
        => (await GetArtifactAsync(artifactId, ct))?.RootDirectory;

    /// <summary>Claims an operation again at an expected attempt.</summary>
    Task<ArtifactOperationClaim> ClaimSameAttemptAsync(ArtifactOperationRequest request, int expectedAttempt,
        string ownerId, TimeSpan leaseDuration, CancellationToken ct = default)
        => throw new NotSupportedException("This artifact store does not support an attempt-bound continuation.");

    /// <summary>Reopens a failed operation at an expected attempt and error.</summary>
    Task<ArtifactOperationClaim> ReopenFailedAttemptAsync(ArtifactOperationRequest request, int expectedAttempt,
        string expectedError, string ownerId, TimeSpan leaseDuration, CancellationToken ct = default)
        => throw new NotSupportedException("This artifact store does not support reopening a verified failed checkpoint.");

    /// <summary>Quarantine used by the processing deletion boundary; by default a plain quarantine.</summary>
    Task<bool> TryQuarantineProcessingBoundaryAsync(string artifactId, string fingerprint, string downloadId,
        int retainedByRunId, CancellationToken ct) => TryQuarantineAsync(artifactId, ct);

    /// <summary>Quarantine of a received download; not supported by default.</summary>
    Task<bool> TryQuarantineReceivedDownloadAsync(string artifactId, string operationId, string fingerprint,
        string partId, IReadOnlyList<int> ownerRunIds, CancellationToken ct) => Task.FromResult(false);
}
