/*
 * Keeps the database state of artifact operations: leases for running an operation, commits of the
 * produced artifact, consumers that hold an operation's output, quarantine, and artifact location.
 * The expected order is ClaimCoreAsync, which issues a lease token, then CompleteCoreAsync, which
 * accepts only that token while the operation is still Running. Consumers that are unreleased and
 * either pinned or within their lease block quarantine of the operation's artifacts. Writes use
 * the shared _db context, either as tracked changes saved with SaveChangesAsync or as single
 * conditional ExecuteUpdateAsync statements.
 */
using System.Text.Json;
using Galtevel.Modules.Workflow.Artifacts;
using Microsoft.EntityFrameworkCore;

namespace Galtevel.RenviRix.Business.Components.Artifacts;

/// <summary>Claims, commits, consumers, quarantine and location of artifact operations.</summary>
public sealed partial class ArtifactOperationStore
{
    /// <summary>
    /// The operation id is the hash of its operation key. A committed operation whose artifact still
    /// validates answers that artifact; a live lease of another claim answers PublicationPending;
    /// otherwise the caller gets a fresh lease (a new attempt unless an expected attempt is given).
    /// </summary>
    private async Task<ArtifactOperationClaim> ClaimCoreAsync(ArtifactOperationRequest request, string ownerId,
        TimeSpan leaseDuration, CancellationToken ct, int? expectedAttempt = null, string? expectedError = null)
    {
        ValidateRequest(request);
        ValidateDuration(leaseDuration);
        // The same operation key always yields the same id, so repeated claims for one key meet
        // the same row.
        var id = Identity(request.OperationKey);
        var now = DateTime.UtcNow;
        var operation = await _db.Set<ArtifactOperationDbModel>().SingleOrDefaultAsync(o => o.Id == id, ct);
        if (operation is null)
        {
            // A claim for a specific attempt needs an existing row. Without one it is refused
            // instead of creating the operation.
            if (expectedAttempt is not null) return new(ArtifactClaimStatus.Refused, id);
            operation = new ArtifactOperationDbModel
            {
                Id = id, IntentKey = request.IntentKey!, Kind = request.Kind,
                InputFingerprint = request.InputFingerprint, Restartable = request.Restartable
            };
            _db.Add(operation);
        }
        else
        {
            // Reusing a key for a different kind or input fingerprint throws instead of starting
            // another operation.
            if (operation.Kind != request.Kind || operation.InputFingerprint != request.InputFingerprint)
                throw new InvalidOperationException("The operation key is already used for other input.");
            // A committed operation whose output no longer resolves falls through here, and the
            // checks below decide whether it can be claimed again.
            if (operation.State == ArtifactOperationState.Committed && operation.OutputArtifactId is not null &&
                await ResolveByIdAsync(operation.OutputArtifactId, ct) is { } artifact)
                return new(ArtifactClaimStatus.Committed, id, Artifact: artifact);
            // Any unexpired Running lease answers PublicationPending, whoever owns it. Once a
            // lease has expired, it can be taken over.
            if (operation.State == ArtifactOperationState.Running && operation.LeaseUntil > now)
                return new(ArtifactClaimStatus.PublicationPending, id);
            // With an expected attempt, only that exact attempt is renewed. With an expected error
            // as well, the row must still be Failed with that exact error. For example, expecting
            // attempt 2 while the row is at 3 is refused.
            if (expectedAttempt is not null && (operation.Attempt != expectedAttempt ||
                    (expectedError is not null && (operation.State != ArtifactOperationState.Failed || operation.Error != expectedError))))
                return new(ArtifactClaimStatus.Refused, id);
            // Without an expected attempt, a Failed operation needs AllowRetry and a Committed one
            // needs Restartable. The && binds tighter than ||, so each condition pairs with its
            // own state.
            if (expectedAttempt is null && (operation.State == ArtifactOperationState.Failed && !request.AllowRetry ||
                    operation.State == ArtifactOperationState.Committed && !operation.Restartable))
                return new(ArtifactClaimStatus.Refused, id);
        }

        // Only claims without an expected attempt count as a new attempt. For example, a reclaim
        // moves Attempt from 2 to 3, while a claim for expected attempt 2 keeps 2.
        var newAttempt = expectedAttempt is null;
        if (newAttempt) operation.Attempt++;
        operation.State = ArtifactOperationState.Running;
        operation.LeaseOwner = ownerId;
        // Every claim gets a fresh token, so earlier lease holders can no longer complete:
        // CompleteCoreAsync matches on the token.
        operation.LeaseToken = Guid.NewGuid().ToString("N");
        operation.LeaseUntil = now.Add(leaseDuration);
        operation.Error = null;
        operation.UpdatedAt = now;
        await _db.SaveChangesAsync(ct);
        return new(ArtifactClaimStatus.Claimed, id, new ArtifactOperationLease(id, operation.LeaseToken), StartedNewAttempt: newAttempt);
    }

    /// <summary>Captures the registered files' manifest and commits the artifact with the operation.</summary>
    private async Task<ArtifactRecord> CompleteCoreAsync(ArtifactOperationLease lease, ArtifactRegistration registration,
        CancellationToken ct, Func<CancellationToken, ValueTask>? renew = null, IAsyncDisposable? heldGate = null)
    {
        // Completion requires the current token on a Running row. LeaseUntil is not part of this
        // match.
        var operation = await _db.Set<ArtifactOperationDbModel>().SingleOrDefaultAsync(o => o.Id == lease.OperationId &&
                o.LeaseToken == lease.Token && o.State == ArtifactOperationState.Running, ct)
            ?? throw new InvalidOperationException("The operation lease is no longer owned.");
        EnsureAllowed(registration.RootDirectory);
        // A manifest already verified at download time is used as is. Otherwise the registered
        // files and directories are captured now.
        var manifest = registration.VerifiedDownloadFiles ??
            await ArtifactManifestFiles.CaptureAsync(registration.RootDirectory, registration.Files, ct, registration.Directories);
        // Renewal runs after the capture and before the commit.
        if (renew is not null) await renew(ct);
        // A mismatch with the expected fingerprint means the files changed between the caller's
        // check and this capture, so nothing is written.
        if (registration.ExpectedManifestFingerprint is not null && manifest.Fingerprint != registration.ExpectedManifestFingerprint)
            throw new InvalidDataException("The artifact files changed before they were registered.");
        var (root, isAppData) = StoreRoot(registration.RootDirectory);
        var now = DateTime.UtcNow;
        var artifact = new ArtifactDbModel
        {
            Id = Identity(operation.Id, operation.Attempt.ToString(), manifest.Fingerprint), OperationId = operation.Id,
            Kind = registration.Kind, RootPath = root, RootIsAppData = isAppData,
            ManifestJson = JsonSerializer.Serialize(manifest, Json), Fingerprint = manifest.Fingerprint,
            Managed = registration.Managed, MetadataJson = registration.CreateMetadata?.Invoke(manifest) ?? registration.MetadataJson,
            CreatedAt = now, UpdatedAt = now
        };
        _db.Add(artifact);
        // One lineage row is added per listed parent. A null list adds none.
        foreach (var parent in registration.ParentArtifactIds ?? [])
            _db.Add(new ArtifactLineageDbModel { Id = Identity(parent, artifact.Id), ParentArtifactId = parent, ChildArtifactId = artifact.Id });
        // The artifact, its lineage and the Committed state are written in the single
        // SaveChangesAsync below, and the lease is ended by clearing LeaseUntil.
        operation.State = ArtifactOperationState.Committed;
        operation.OutputArtifactId = artifact.Id;
        operation.LeaseUntil = null;
        operation.UpdatedAt = now;
        await _db.SaveChangesAsync(ct);
        return await Project(artifact, ct);
    }

    private async Task<bool> AttachConsumerCoreAsync(string operationId, string consumerKey, TimeSpan leaseDuration,
        CancellationToken ct)
    {
        ValidateDuration(leaseDuration);
        // Consumers attach only to committed operations. Otherwise the method returns false and
        // writes nothing.
        if (!await _db.Set<ArtifactOperationDbModel>().AnyAsync(o => o.Id == operationId && o.State == ArtifactOperationState.Committed, ct))
            return false;
        // The consumer id comes from operation and key, so attaching again reuses the row: its
        // lease is extended and any earlier release is undone.
        var id = Identity(operationId, consumerKey);
        var consumer = await _db.Set<ArtifactConsumerDbModel>().SingleOrDefaultAsync(c => c.Id == id, ct);
        if (consumer is null)
        {
            consumer = new ArtifactConsumerDbModel { Id = id, OperationId = operationId, ConsumerKey = consumerKey };
            _db.Add(consumer);
        }
        consumer.LeaseUntil = DateTime.UtcNow.Add(leaseDuration);
        consumer.ReleasedAt = null;
        await _db.SaveChangesAsync(ct);
        return true;
    }

    /// <summary>Unreleased consumers that are pinned to an owner or still within their lease.</summary>
    private IQueryable<ArtifactConsumerDbModel> ActiveConsumers()
    {
        // The current time is taken once and used as a query parameter. A pinned consumer, one
        // with OwnerKind set, stays active however old its lease is.
        var now = DateTime.UtcNow;
        return _db.Set<ArtifactConsumerDbModel>().AsNoTracking()
            .Where(c => c.ReleasedAt == null && (c.OwnerKind != null || c.LeaseUntil > now));
    }

    /// <summary>
    /// Pins only unreleased consumers and returns whether any row changed, so an unknown or
    /// released consumer gives false.
    /// </summary>
    public async Task<bool> PinConsumerAsync(string operationId, string consumerKey, string ownerKind, string ownerId,
        CancellationToken ct = default) =>
        await _db.Set<ArtifactConsumerDbModel>().Where(c => c.OperationId == operationId && c.ConsumerKey == consumerKey && c.ReleasedAt == null)
            .ExecuteUpdateAsync(p => p.SetProperty(c => c.OwnerKind, ownerKind).SetProperty(c => c.OwnerId, ownerId), ct) > 0;

    /// <summary>
    /// Stamping ReleasedAt removes the consumer from ActiveConsumers and from pinning until it is
    /// attached again.
    /// </summary>
    public async Task ReleaseConsumerAsync(string operationId, string consumerKey, CancellationToken ct = default) =>
        await _db.Set<ArtifactConsumerDbModel>().Where(c => c.OperationId == operationId && c.ConsumerKey == consumerKey && c.ReleasedAt == null)
            .ExecuteUpdateAsync(p => p.SetProperty(c => c.ReleasedAt, DateTime.UtcNow), ct);

    /// <summary>
    /// Quarantines the artifact unless a consumer protects its operation's files; a given fingerprint
    /// or received download must match the stored artifact.
    /// </summary>
    private async Task<bool> TryQuarantineCoreAsync(string artifactId, string? fingerprint, string? downloadId,
        int retainedByRunId, CancellationToken ct, ReceivedDownload? received = null)
    {
        var row = await _db.Set<ArtifactDbModel>().AsNoTracking().SingleOrDefaultAsync(a => a.Id == artifactId, ct);
        // Refuses when the row is missing, already quarantined, differs from the given fingerprint
        // or received download, or still has active consumers. A second call on the same artifact
        // therefore returns false.
        if (row is null || row.State == ArtifactLocationState.Quarantined ||
            fingerprint is not null && row.Fingerprint != fingerprint ||
            received is not null && (row.OperationId != received.OperationId || row.Fingerprint != received.Fingerprint) ||
            await HasActiveConsumersAsync(row.OperationId, ct))
            return false;
        // The update is conditional on the state read above. If another writer changed that state
        // meanwhile, no row matches and the result is false.
        return await _db.Set<ArtifactDbModel>().Where(a => a.Id == artifactId && a.State == row.State)
            .ExecuteUpdateAsync(p => p.SetProperty(a => a.State, ArtifactLocationState.Quarantined)
                .SetProperty(a => a.UpdatedAt, DateTime.UtcNow), ct) == 1;
    }

    private async Task<ArtifactValidation> ValidateAsync(string artifactId, CancellationToken ct = default)
    {
        var row = await _db.Set<ArtifactDbModel>().AsNoTracking().SingleOrDefaultAsync(a => a.Id == artifactId, ct);
        if (row is null) return new ArtifactValidation(ArtifactLocationState.Missing, "The artifact is not registered.");
        // The root is rebuilt from the stored path and its AppData flag before the files are
        // checked against the stored manifest.
        return await ArtifactManifestFiles.ValidateAsync(ResolveRoot(row.RootPath, row.RootIsAppData), ReadManifest(row), ct);
    }

    public async Task SetLocationAsync(string artifactId, string? rootDirectory, ArtifactLocationState state,
        CancellationToken ct = default)
    {
        var row = await _db.Set<ArtifactDbModel>().SingleOrDefaultAsync(a => a.Id == artifactId, ct)
            ?? throw new KeyNotFoundException($"Artifact {artifactId} is not registered.");
        // A null root keeps the stored path and only changes the state.
        if (rootDirectory is not null) (row.RootPath, row.RootIsAppData) = StoreRoot(rootDirectory);
        row.State = state;
        row.UpdatedAt = DateTime.UtcNow;
        await _db.SaveChangesAsync(ct);
    }
}
