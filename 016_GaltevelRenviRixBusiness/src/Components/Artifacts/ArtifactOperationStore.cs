/*
 * Keeps artifact operations, their leases and consumers, and the artifacts they produce in an EF
 * Core context, and answers whether given files already belong to a stored artifact. Claiming,
 * completing, adopting and attaching consumers run inside a mutation entry of a maintenance gate
 * keyed by the AppData directory, and that gate is released in a finally block. Failing an
 * operation and renewing leases are conditional ExecuteUpdate calls whose row count tells the
 * caller whether the lease still matched. Artifact roots are stored either as AppData-relative
 * paths with forward slashes or as absolute paths, and StoreRoot and ResolveRoot convert between
 * the two forms.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Galtevel.Abstractions.Components.FileSystem;
using Galtevel.Infrastructures.Components.App;
using Galtevel.Modules.Workflow.Artifacts;
using Microsoft.EntityFrameworkCore;

namespace Galtevel.RenviRix.Business.Components.Artifacts;

public sealed partial class ArtifactOperationStore : IArtifactOperationStore
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive property matching; the same options
    /// read manifests and serialize the parts hashed by Identity.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly GaltevelDbContext _db;
    /// <summary>
    /// Evaluated on every use rather than cached, so gate lookups and root resolution always follow
    /// the current AppData directory.
    /// </summary>
    private readonly Func<string> _appData;
    private readonly IUserStoragePolicy? _storage;
    private readonly TimeProvider _clock;
    /// <summary>
    /// Passed through to ArtifactVerifiedFileScope.TryCapture; the public and short internal
    /// constructors supply StorageVolumes.VerifiedFileMount here.
    /// </summary>
    private readonly Func<string, IReadOnlyList<string>, VerifiedStorageMount> _verifiedMount;
    /// <summary>
    /// Adoption claims use this lease, and the Renew callback in AdoptAsync renews it once a third
    /// of it, ten minutes, has elapsed.
    /// </summary>
    private static readonly TimeSpan AdoptionLeaseDuration = TimeSpan.FromMinutes(30);

    /// <summary>
    /// The AppData directory is read from the app service lazily, each time the delegate runs.
    /// </summary>
    public ArtifactOperationStore(GaltevelDbContext db, AppService app, IUserStoragePolicy? storage)
        : this(db, () => app.AppDataDirectory, storage)
    {
    }

    /// <summary>
    /// Chains to the full constructor with the default verified-mount function; a null clock
    /// becomes the system clock there.
    /// </summary>
    internal ArtifactOperationStore(GaltevelDbContext db, Func<string> appData, IUserStoragePolicy? storage = null,
        TimeProvider? clock = null) : this(db, appData, storage, clock, StorageVolumes.VerifiedFileMount)
    {
    }

    internal ArtifactOperationStore(GaltevelDbContext db, Func<string> appData, IUserStoragePolicy? storage,
        TimeProvider? clock, Func<string, IReadOnlyList<string>, VerifiedStorageMount> verifiedMount)
    {
        _db = db;
        _appData = appData;
        _storage = storage;
        _clock = clock ?? TimeProvider.System;
        _verifiedMount = verifiedMount;
    }

    /// <summary>
    /// The returned handle holds the exclusive maintenance entry until it is disposed.
    /// </summary>
    public Task<IAsyncDisposable> AcquireMaintenanceAsync(CancellationToken ct = default) =>
        ArtifactMaintenanceGate.For(_appData()).EnterMaintenanceAsync(ct);

    /// <summary>
    /// Prefers a narrow published-file removal entry and falls back to full maintenance whenever
    /// any precondition for the narrow scope fails.
    /// </summary>
    public async Task<IAsyncDisposable> AcquirePublishedFilesMaintenanceAsync(string artifactId, string root,
        string fingerprint, IReadOnlyList<string> files, CancellationToken ct = default)
    {
        var gate = ArtifactMaintenanceGate.For(_appData());
        // Only 1 to 4096 files qualify; for example an empty list or 5000 files goes straight to
        // EnterMaintenanceAsync.
        if (files.Count is > 0 and <= 4096)
        {
            var record = await GetArtifactAsync(artifactId, ct);
            // The stored artifact must be an available publishedFiles artifact whose resolved root
            // and fingerprint equal the caller's, compared as exact strings.
            if (record is not null && record.Kind == "publishedFiles" &&
                record.State == ArtifactLocationState.Available && record.RootDirectory == root &&
                record.Fingerprint == fingerprint)
            {
                // A null scope means the files could not be captured against the manifest, which
                // also leads to full maintenance.
                var scope = ArtifactVerifiedFileScope.TryCapture(root, record.Manifest, files, ct, _verifiedMount);
                if (scope is not null) return await gate.EnterPublishedFileRemovalAsync(scope, ct);
            }
        }

        return await gate.EnterMaintenanceAsync(ct);
    }

    /// <summary>
    /// Ancestor directories of the candidates narrow the rows first; a row counts only if its root
    /// or quarantine source root is one of those ancestors and one of its manifest files equals a
    /// candidate under PathComparer. For /d/a/b.txt the ancestors are /d/a, /d and /.
    /// </summary>
    public async Task<bool> HasRegisteredFilesAsync(IReadOnlyList<string> files, CancellationToken ct = default)
    {
        HashSet<string> candidates = files.ToHashSet(ArtifactManifestFiles.PathComparer);
        HashSet<string> roots = FileAncestorRoots(files);
        List<ArtifactFileReference> rows = await FileReferences(candidateFiles: files).ToListAsync(ct);
        return rows.Any(artifact => MayContain(artifact, roots) && Paths(artifact).Any(candidates.Contains));
    }

    /// <summary>
    /// Same check as HasRegisteredFilesAsync, with the named artifact left out of the query.
    /// </summary>
    public async Task<bool> HasOtherRegisteredFilesAsync(IReadOnlyList<string> files, string excludedArtifactId,
        CancellationToken ct = default)
    {
        HashSet<string> candidates = files.ToHashSet(ArtifactManifestFiles.PathComparer);
        HashSet<string> roots = FileAncestorRoots(files);
        List<ArtifactFileReference> rows = await FileReferences(excludedArtifactId, candidateFiles: files).ToListAsync(ct);
        return rows.Any(artifact => MayContain(artifact, roots) && Paths(artifact).Any(candidates.Contains));
    }

    public Task<ArtifactOperationDbModel?> GetOperationAsync(string operationId, CancellationToken ct = default) =>
        _db.Set<ArtifactOperationDbModel>().AsNoTracking().SingleOrDefaultAsync(o => o.Id == operationId, ct);

    public async Task<ArtifactRecord?> GetArtifactAsync(string artifactId, CancellationToken ct = default)
    {
        // SingleOrDefaultAsync throws if more than one row shares the id; no row gives null.
        ArtifactDbModel? row = await _db.Set<ArtifactDbModel>().AsNoTracking().SingleOrDefaultAsync(a => a.Id == artifactId, ct);
        return row is null ? null : await Project(row, ct);
    }

    /// <summary>
    /// Loads only the two root columns and returns the resolved absolute directory, or null when no
    /// row has the id.
    /// </summary>
    public async Task<string?> GetArtifactDirectoryAsync(string artifactId, CancellationToken ct = default) =>
        await _db.Set<ArtifactDbModel>().AsNoTracking().Where(a => a.Id == artifactId)
            .Select(a => new { a.RootPath, a.RootIsAppData }).SingleOrDefaultAsync(ct) is { } row
            ? ResolveRoot(row.RootPath, row.RootIsAppData) : null;

    /// <summary>
    /// Also leaves out the given view ids; they are copied to an array because FileReferences takes
    /// one for its Contains filter.
    /// </summary>
    public async Task<bool> HasOtherRegisteredFilesAsync(IReadOnlyList<string> files, string excludedArtifactId,
        IReadOnlyList<string> excludedViewIds, CancellationToken ct = default)
    {
        HashSet<string> candidates = files.ToHashSet(ArtifactManifestFiles.PathComparer);
        HashSet<string> roots = FileAncestorRoots(files);
        var excluded = excludedViewIds.ToArray();
        List<ArtifactFileReference> rows = await FileReferences(excludedArtifactId, excluded, files).ToListAsync(ct);
        return rows.Any(artifact => MayContain(artifact, roots) && Paths(artifact).Any(candidates.Contains));
    }

    /// <summary>
    /// Walks committed operations for the intent from newest UpdatedAt down and returns the first
    /// output that still resolves; if the newest output is quarantined or fails validation, the
    /// next older one is tried.
    /// </summary>
    public async Task<ArtifactRecord?> ResolveAsync(string intentKey, CancellationToken ct = default)
    {
        var ids = await _db.Set<ArtifactOperationDbModel>().AsNoTracking()
            .Where(o => o.IntentKey == intentKey && o.State == ArtifactOperationState.Committed &&
                        o.OutputArtifactId != null)
            .OrderByDescending(o => o.UpdatedAt).Select(o => o.OutputArtifactId!).ToListAsync(ct);
        foreach (string id in ids)
            if (await ResolveByIdAsync(id, ct) is { } artifact) return artifact;
        return null;
    }

    public async Task<ArtifactRecord?> ResolveByIdAsync(string artifactId, CancellationToken ct = default)
    {
        ArtifactDbModel? row = await _db.Set<ArtifactDbModel>().AsNoTracking().SingleOrDefaultAsync(a => a.Id == artifactId, ct);
        // A missing row also returns null here, because row?.State is then null and not Available.
        if (row?.State != ArtifactLocationState.Available)
            return null;
        // Being marked Available in the row is not enough; the artifact must also pass
        // ValidateAsync.
        ArtifactValidation validation = await ValidateAsync(artifactId, ct: ct);
        if (!validation.Available)
            return null;
        return await Project(row, ct);
    }

    public async Task<ArtifactOperationClaim> ClaimAsync(ArtifactOperationRequest request, string ownerId, TimeSpan leaseDuration,
        CancellationToken ct = default)
    {
        // The gate handle may be null, so it is disposed only when one was returned.
        var gate = await ArtifactMaintenanceGate.For(_appData()).EnterMutationAsync(ct);
        try { return await ClaimCoreAsync(request, ownerId, leaseDuration, ct); }
        finally { if (gate is not null) await gate.DisposeAsync(); }
    }

    public async Task<ArtifactOperationClaim> ClaimSameAttemptAsync(ArtifactOperationRequest request,
        int expectedAttempt, string ownerId, TimeSpan leaseDuration, CancellationToken ct = default)
    {
        // Checked before entering the gate, so a bad attempt number fails without waiting on other
        // mutations.
        if (expectedAttempt < 1) throw new ArgumentOutOfRangeException(nameof(expectedAttempt));
        var gate = await ArtifactMaintenanceGate.For(_appData()).EnterMutationAsync(ct);
        try { return await ClaimCoreAsync(request, ownerId, leaseDuration, ct, expectedAttempt); }
        finally { if (gate is not null) await gate.DisposeAsync(); }
    }

    public async Task<ArtifactOperationClaim> ReopenFailedAttemptAsync(ArtifactOperationRequest request,
        int expectedAttempt, string expectedError, string ownerId, TimeSpan leaseDuration,
        CancellationToken ct = default)
    {
        // Both expectations are checked before the gate is entered; a blank expected error is
        // rejected.
        ArgumentOutOfRangeException.ThrowIfLessThan(expectedAttempt, 1);
        ArgumentException.ThrowIfNullOrWhiteSpace(expectedError);
        var gate = await ArtifactMaintenanceGate.For(_appData()).EnterMutationAsync(ct);
        try
        {
            return await ClaimCoreAsync(request, ownerId, leaseDuration, ct,
                expectedAttempt, expectedError);
        }
        finally { if (gate is not null) await gate.DisposeAsync(); }
    }

    /// <summary>
    /// Because this method is not async, an invalid duration throws directly to the caller instead
    /// of inside the returned task.
    /// </summary>
    public Task<bool> RenewAsync(ArtifactOperationLease lease, TimeSpan leaseDuration, CancellationToken ct = default)
    {
        ValidateDuration(leaseDuration);
        return RenewCore(lease, leaseDuration, ct);
    }

    /// <summary>
    /// Extends the lease only for a running operation still holding this token; exactly one updated
    /// row means the lease was still owned.
    /// </summary>
    private async Task<bool> RenewCore(ArtifactOperationLease lease, TimeSpan duration, CancellationToken ct) =>
        await _db.Set<ArtifactOperationDbModel>().Where(o => o.Id == lease.OperationId && o.LeaseToken == lease.Token &&
                o.State == ArtifactOperationState.Running)
            .ExecuteUpdateAsync(p => p.SetProperty(o => o.LeaseUntil, DateTime.UtcNow.Add(duration)), ct) == 1;

    public async Task<ArtifactRecord> CompleteAsync(ArtifactOperationLease lease, ArtifactRegistration registration,
        CancellationToken ct = default)
    {
        var gate = await ArtifactMaintenanceGate.For(_appData()).EnterMutationAsync(ct);
        try { return await CompleteCoreAsync(lease, registration, ct); }
        finally { if (gate is not null) await gate.DisposeAsync(); }
    }

    /// <summary>
    /// With outcomeUnknown the operation becomes Abandoned instead of Failed; either way the lease
    /// is cleared and the error and update time are written.
    /// </summary>
    public async Task<bool> FailAsync(ArtifactOperationLease lease, string error, bool outcomeUnknown = false,
        CancellationToken ct = default)
    {
        // Pure SQLite retains a coarse write lock across optimistic command results. Do not
        // acquire the maintenance gate while that transaction is live; a waiting maintenance
        // gate would otherwise prevent the mutation from obtaining SQLite's writer lock.
        int updated = await _db.Set<ArtifactOperationDbModel>().Where(o => o.Id == lease.OperationId && o.LeaseToken == lease.Token &&
                o.State != ArtifactOperationState.Committed)
            .ExecuteUpdateAsync(p => p.SetProperty(o => o.State, outcomeUnknown
                    ? ArtifactOperationState.Abandoned : ArtifactOperationState.Failed)
                .SetProperty(o => o.LeaseUntil, (DateTime?)null).SetProperty(o => o.Error, error)
                .SetProperty(o => o.UpdatedAt, DateTime.UtcNow), ct);
        // False when the token no longer matches or the operation is already committed, so a
        // committed result is never overwritten.
        return updated == 1;
    }

    /// <summary>
    /// Registers an already produced output under a claimed operation, returning an existing
    /// artifact when the claim finds one.
    /// </summary>
    public async Task<ArtifactRecord> AdoptAsync(ArtifactOperationRequest request, ArtifactRegistration registration,
        string ownerId, CancellationToken ct = default)
    {
        var gate = await ArtifactMaintenanceGate.For(_appData()).EnterMutationAsync(ct);
        try
        {
            var claim = await ClaimCoreAsync(request, ownerId, AdoptionLeaseDuration, ct);
            // While another publication is pending the claim is retried every 100 ms for at most
            // 30 seconds, roughly 300 attempts.
            var waitUntil = DateTime.UtcNow + TimeSpan.FromSeconds(30);
            while (claim.Status == ArtifactClaimStatus.PublicationPending && DateTime.UtcNow < waitUntil)
            {
                await Task.Delay(100, ct);
                claim = await ClaimCoreAsync(request, ownerId, AdoptionLeaseDuration, ct);
            }
            // A claim that carries an artifact means the output is already registered, so it is
            // returned without completing anything.
            if (claim.Artifact is not null) return claim.Artifact;
            // Neither an artifact nor a lease after the wait means another owner still holds the
            // operation.
            if (claim.Lease is null) throw new InvalidOperationException("Another operation owns this artifact adoption.");
            var lastRenewal = _clock.GetTimestamp();
            // Given to CompleteCoreAsync so long completions keep the lease; calls within ten
            // minutes of the last renewal return at once, and a lost lease throws.
            async ValueTask Renew(CancellationToken token)
            {
                if (_clock.GetElapsedTime(lastRenewal) < AdoptionLeaseDuration / 3) return;
                if (!await RenewAsync(claim.Lease, AdoptionLeaseDuration, token))
                    throw new InvalidOperationException("The operation lease is no longer owned.");
                lastRenewal = _clock.GetTimestamp();
            }
            // The held gate is passed along so the completion runs under this same mutation entry.
            try { return await CompleteCoreAsync(claim.Lease, registration, ct, Renew, gate); }
            catch (Exception ex)
            {
                // If commit and a best-effort cleanup race, the committed row is the truth.
                var operation = await GetOperationAsync(claim.OperationId, CancellationToken.None);
                // The commit is trusted only if it belongs to this claim's lease token and the
                // output still resolves as available.
                if (operation?.State == ArtifactOperationState.Committed && operation.OutputArtifactId is not null &&
                    operation.LeaseToken == claim.Lease.Token &&
                    await ResolveByIdAsync(operation.OutputArtifactId, CancellationToken.None) is { } committed)
                    return committed;
                // Uses CancellationToken.None so the failure is recorded even after cancellation,
                // then rethrows the original exception.
                await FailAsync(claim.Lease, ex.Message, ct: CancellationToken.None);
                throw;
            }
        }
        finally { if (gate is not null) await gate.DisposeAsync(); }
    }

    /// <summary>
    /// Attaching runs under the mutation gate like the other state-changing calls.
    /// </summary>
    public async Task<bool> AttachConsumerAsync(string operationId, string consumerKey, TimeSpan leaseDuration,
        CancellationToken ct = default)
    {
        var gate = await ArtifactMaintenanceGate.For(_appData()).EnterMutationAsync(ct);
        try { return await AttachConsumerCoreAsync(operationId, consumerKey, leaseDuration, ct); }
        finally { if (gate is not null) await gate.DisposeAsync(); }
    }

    /// <summary>
    /// Runs without the gate and extends only consumer rows not yet released; true when at least
    /// one row was extended.
    /// </summary>
    public async Task<bool> RenewExistingConsumerAsync(string operationId, string consumerKey, TimeSpan leaseDuration,
        CancellationToken ct = default)
    {
        ValidateDuration(leaseDuration);
        int renewed = await _db.Set<ArtifactConsumerDbModel>().Where(b => b.OperationId == operationId && b.ConsumerKey == consumerKey && b.ReleasedAt == null).ExecuteUpdateAsync(p => p.SetProperty(b => b.LeaseUntil, DateTime.UtcNow.Add(leaseDuration)), ct);
        return renewed > 0;
    }

    /// <summary>
    /// True when the ActiveConsumers query has any row for this operation.
    /// </summary>
    public Task<bool> HasActiveConsumersAsync(string operationId, CancellationToken ct = default) =>
        ActiveConsumers().AnyAsync(c => c.OperationId == operationId, ct);

    /// <summary>
    /// Plain quarantine with no fingerprint, download id or retaining run, passed as nulls and
    /// zero.
    /// </summary>
    public Task<bool> TryQuarantineAsync(string artifactId, CancellationToken ct = default) =>
        TryQuarantineCoreAsync(artifactId, null, null, 0, ct);

    public Task<bool> TryQuarantineProcessingBoundaryAsync(string artifactId, string fingerprint, string downloadId,
        int retainedByRunId, CancellationToken ct) =>
        TryQuarantineCoreAsync(artifactId, fingerprint, downloadId, retainedByRunId, ct);

    /// <summary>
    /// The received-download details travel in a ReceivedDownload record rather than the
    /// fingerprint and download parameters, which stay null.
    /// </summary>
    public Task<bool> TryQuarantineReceivedDownloadAsync(string artifactId, string operationId, string fingerprint,
        string partId, IReadOnlyList<int> ownerRunIds, CancellationToken ct) =>
        TryQuarantineCoreAsync(artifactId, null, null, 0, ct, new(operationId, fingerprint, partId, ownerRunIds));

    /// <summary>
    /// Builds the public record from the row: the manifest is fingerprint-checked, the root is
    /// resolved to an absolute path, and parent ids are read from lineage edges where this artifact
    /// is the child.
    /// </summary>
    private async Task<ArtifactRecord> Project(ArtifactDbModel row, CancellationToken ct)
    {
        ArtifactManifest manifest = ReadManifest(row);
        string root = ResolveRoot(row.RootPath, row.RootIsAppData);
        var lineage = await _db.Set<ArtifactLineageDbModel>().AsNoTracking().Where(e => e.ChildArtifactId == row.Id).Select(e => e.ParentArtifactId).ToListAsync(ct);
        return new(row.Id, row.OperationId, row.Kind, root, ArtifactManifestFiles.ResolveFiles(root, manifest),
            manifest, row.Fingerprint, row.State, row.Managed, lineage, row.MetadataJson);
    }

    private sealed record ReceivedDownload(string OperationId, string Fingerprint, string PartId,
        IReadOnlyList<int> OwnerRunIds);

    /// <summary>
    /// Carries only the columns file matching needs, so the query does not load full artifact
    /// entities.
    /// </summary>
    private sealed record ArtifactFileReference(string Id, string OperationId, ArtifactLocationState State,
        bool Managed, string RootPath, bool RootIsAppData, string? QuarantineSourceRootPath,
        bool QuarantineSourceRootIsAppData, string ManifestJson, string Fingerprint);

    /// <summary>
    /// Builds the query behind the registered-file checks; its results are still filtered in memory
    /// by MayContain and Paths.
    /// </summary>
    private IQueryable<ArtifactFileReference> FileReferences(string? excludedArtifactId = null,
        string[]? excludedViewIds = null, IReadOnlyList<string>? candidateFiles = null)
    {
        IQueryable<ArtifactDbModel> query = _db.Set<ArtifactDbModel>().AsNoTracking();
        if (excludedArtifactId is not null) query = query.Where(a => a.Id != excludedArtifactId);
        if (excludedViewIds is not null && excludedViewIds.Length > 0) query = query.Where(a => !excludedViewIds.Contains(a.Id));
        // The SQL root filter is applied only when PathComparer is exactly ordinal; with any other
        // comparer every remaining row is loaded and matched in memory.
        if (candidateFiles is not null && ReferenceEquals(ArtifactManifestFiles.PathComparer,
                StringComparer.Ordinal))
        {
            // Each ancestor directory appears in absolute form and, when it lies under AppData, in
            // stored relative form, and is split by which form it is.
            HashSet<(string RootPath, bool RootIsAppData)> roots = CandidateRoots(candidateFiles);
            string[] absolute = roots.Where(r => !r.RootIsAppData).Select(r => r.RootPath).ToArray();
            string[] relative = roots.Where(r => r.RootIsAppData).Select(r => r.RootPath).ToArray();
            // A row matches when its root, or its quarantine source root, appears in the list for
            // that root's own storage form.
            query = query.Where(a => (a.RootIsAppData ? relative.Contains(a.RootPath) :
                    absolute.Contains(a.RootPath)) ||
                    (a.QuarantineSourceRootPath != null && (a.QuarantineSourceRootIsAppData ?
                        relative.Contains(a.QuarantineSourceRootPath) : absolute.Contains(a.QuarantineSourceRootPath))));
        }
        return query.Select(a => new ArtifactFileReference(a.Id, a.OperationId, a.State, a.Managed,
            a.RootPath, a.RootIsAppData, a.QuarantineSourceRootPath, a.QuarantineSourceRootIsAppData,
            a.ManifestJson, a.Fingerprint));
    }

    /// <summary>
    /// Pairs each ancestor with its absolute form and its StoreRoot form; for a directory outside
    /// AppData both are the same pair, which the set keeps once.
    /// </summary>
    private HashSet<(string RootPath, bool RootIsAppData)> CandidateRoots(
        IEnumerable<string> files)
    {
        HashSet<(string RootPath, bool RootIsAppData)> roots = [];
        foreach (var root in FileAncestorRoots(files))
        {
            roots.Add((root, false));
            roots.Add(StoreRoot(root));
        }
        return roots;
    }

    /// <summary>
    /// Walks up from each file's directory and stops as soon as a directory is already present,
    /// since its ancestors were added then. For /d/a/x and /d/a/y the second walk stops at /d/a.
    /// </summary>
    private static HashSet<string> FileAncestorRoots(IEnumerable<string> files)
    {
        HashSet<string> roots = new(ArtifactManifestFiles.PathComparer);
        foreach (string file in files)
            for (string? root = Path.GetDirectoryName(ArtifactManifestFiles.Absolute(file)); root is not null;
                 root = Path.GetDirectoryName(root))
                if (!roots.Add(root)) break;
        return roots;
    }

    /// <summary>
    /// Compares resolved absolute roots against the ancestor set, so both storage forms of a root
    /// can match.
    /// </summary>
    private bool MayContain(ArtifactFileReference reference, IReadOnlySet<string> roots) =>
        roots.Contains(ResolveRoot(reference.RootPath, reference.RootIsAppData)) ||
        (reference.QuarantineSourceRootPath is not null &&
         roots.Contains(ResolveRoot(reference.QuarantineSourceRootPath, reference.QuarantineSourceRootIsAppData)));

    /// <summary>
    /// Yields files lazily, first under the current root and then under the quarantine source root,
    /// both listed from the same manifest.
    /// </summary>
    private IEnumerable<string> Paths(ArtifactFileReference row)
    {
        ArtifactManifest manifest = ReadManifest(row.ManifestJson, row.Fingerprint);
        foreach (string file in ArtifactManifestFiles.ResolveFiles(
                     ResolveRoot(row.RootPath, row.RootIsAppData), manifest)) yield return file;
        if (row.QuarantineSourceRootPath is not null)
            foreach (string file in ArtifactManifestFiles.ResolveFiles(
                         ResolveRoot(row.QuarantineSourceRootPath, row.QuarantineSourceRootIsAppData), manifest))
                yield return file;
    }

    private static ArtifactManifest ReadManifest(ArtifactDbModel row) =>
        ReadManifest(row.ManifestJson, row.Fingerprint);

    /// <summary>
    /// JSON that deserializes to null and a manifest whose fingerprint differs from the row's both
    /// throw InvalidDataException.
    /// </summary>
    private static ArtifactManifest ReadManifest(string json, string fingerprint)
    {
        ArtifactManifest manifest = JsonSerializer.Deserialize<ArtifactManifest>(json, Json) ??
            throw new InvalidDataException("The artifact has no manifest.");
        if (manifest.Fingerprint != fingerprint) throw new InvalidDataException("The artifact fingerprint is inconsistent.");
        return manifest;
    }

    /// <summary>
    /// Inside AppData the result is the relative path with forward slashes; with AppData /app,
    /// /app/art/x gives ("art/x", true) and /other gives ("/other", false).
    /// </summary>
    private (string Path, bool IsAppData) StoreRoot(string root)
    {
        string full = ArtifactManifestFiles.Absolute(root);
        string relative = Path.GetRelativePath(ArtifactManifestFiles.Absolute(_appData()), full);
        // Only a relative result of exactly .. or one starting with ../ counts as outside, so a
        // directory named ..foo stays inside; a rooted result, such as a path on another drive,
        // also counts as outside.
        if (!Path.IsPathRooted(relative) && relative != ".." &&
            !relative.StartsWith($"..{Path.DirectorySeparatorChar}", StringComparison.Ordinal))
            return (relative.Replace('\\', '/'), true);
        return (full, false);
    }

    private string ResolveRoot(string root, bool isAppData)
    {
        // Absolute entries are only normalized; AppData entries are checked and combined with the
        // current AppData directory.
        if (!isAppData) return ArtifactManifestFiles.Absolute(root);
        // Any rooted value or .. segment in an AppData entry is rejected, with either slash
        // treated as a separator.
        if (Path.IsPathRooted(root) || root.Replace('\\', '/').Split('/').Any(p => p == ".."))
            throw new InvalidDataException("The stored artifact path escapes AppData.");
        return ArtifactManifestFiles.Absolute(Path.Combine(_appData(), root));
    }

    private void EnsureAllowed(string path)
    {
        // Paths under AppData skip the policy; others are checked for script execution, and
        // nothing is checked when no policy was supplied.
        if (!StoreRoot(path).IsAppData)
            _storage?.EnsurePathAllowed(path, UserStoragePurpose.ScriptExecution);
    }

    /// <summary>
    /// Hashing the JSON array keeps part boundaries, so ["a","b"] and ["ab"] yield different
    /// identities.
    /// </summary>
    private static string Identity(params string[] parts) =>
        ArtifactManifestFiles.Hash(JsonSerializer.Serialize(parts));

    private static void ValidateRequest(ArtifactOperationRequest request)
    {
        // Each of the four identity fields must be non-blank and at most 2048 characters.
        if (new[] { request.OperationKey, request.IntentKey, request.Kind, request.InputFingerprint }
            .Any(s => string.IsNullOrWhiteSpace(s) || s.Length > 2048))
            throw new ArgumentException("Operation identity fields must be nonempty and bounded.");
    }

    private static void ValidateDuration(TimeSpan duration)
    {
        // Zero and negative durations are rejected and exactly one day is accepted.
        if (duration <= TimeSpan.Zero || duration > TimeSpan.FromDays(1))
            throw new ArgumentOutOfRangeException(nameof(duration), "A lease must last between zero and one day.");
    }
}
