/*
 * Gates access to per-server metadata replicas and drives their synchronization. Most public entry
 * points first call RequireAsync, which confirms the server is still managed, not denied or
 * locked, registered, and on the caller's epoch. A per-server semaphore in _ownerGates serializes
 * write leases, on-demand refreshes and background cycle work for that server. BeginWriteAsync
 * marks RefreshPending and holds the gate until its lease is disposed. EnsureFreshAsync later
 * tries, within two seconds, to sync a pending server and fails with 503 if it cannot.
 * ThrowResponse turns upstream replies into FederationAccessException codes.
 */
using Galtevel.Modules.Federation.Security;
using Galtevel.Modules.RemoteAccess.Abstractions.Models;
using Galtevel.Modules.RemoteAccess.Abstractions.Services;
using Microsoft.AspNetCore.Http;
using System.Text;
using Newtonsoft.Json;

namespace Galtevel.Service.Components.Federation.MetadataReplicas;

public sealed partial class MetadataReplicaCoordinator(IManagedServerService managed, MetadataReplicaStore store,
    MetadataReplicaRegistry registry, MetadataSyncActivityStore? activity = null)
{
    /// <summary>
    /// Count of one, taken with a zero timeout in RunCycleAsync, so overlapping cycles return at
    /// once instead of queuing.
    /// </summary>
    private readonly SemaphoreSlim _cycle = new(1);
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, string>
        _active = new();

    private readonly
        System.Collections.Concurrent.ConcurrentDictionary<string,
            (string Message, DateTimeOffset At)> _lastFailure = new();

    /// <summary>
    /// Created lazily with GetOrAdd, so every caller for the same serverId shares one gate.
    /// </summary>
    private readonly
            System.Collections.Concurrent.ConcurrentDictionary<string, SemaphoreSlim>
        _ownerGates = new();

    /// <summary>
    /// Read without taking the gate, so the answer can be stale by the time an edit starts;
    /// BeginWriteAsync repeats these checks inside the state update.
    /// </summary>
    public async Task<bool> CanEditSummariesAsync(string serverId, string epoch, CancellationToken ct)
    {
        var identity = await RequireAsync(serverId, epoch, ct);
        var state = await store.GetSyncStateAsync(identity, ct);
        return !state.Paused && !state.RefreshPending;
    }

    public async Task<IAsyncDisposable> BeginWriteAsync(string serverId, string epoch, CancellationToken ct, bool summaryEdit = false)
    {
        // Validating before waiting lets a revoked or replaced server fail without queuing behind
        // the gate.
        await RequireAsync(serverId, epoch, ct);
        SemaphoreSlim gate = _ownerGates.GetOrAdd(serverId, _ => new SemaphoreSlim(1));
        await gate.WaitAsync(ct);
        try
        {
            // Validated again because the registration may have changed while this call waited for
            // the gate.
            ReplicaIdentity identity = await RequireAsync(serverId, epoch, ct);
            await store.UpdateSyncStateAsync(identity, state =>
            {
                if (summaryEdit && state.Paused) throw new FederationAccessException("MetadataSyncPaused", 409, "Resume metadata synchronization before editing this item.");
                if (summaryEdit && state.RefreshPending) throw new FederationAccessException("MetadataRefreshPending", 409, "Refresh the source data before editing again.");
                // SummaryEditPending is sticky here: a true value stays true even when a later
                // call passes summaryEdit false.
                return state with { RefreshPending = true, SummaryEditPending = summaryEdit || state.SummaryEditPending };
            }, ct);
            // From here the lease owns the held gate. Any earlier failure releases it in the catch
            // and rethrows.
            return new OwnerLease(gate);
        }
        catch { gate.Release(); throw; }
    }
    public async Task EnsureFreshAsync(string serverId, string epoch, CancellationToken ct)
    {
        var identity = await RequireAsync(serverId, epoch, ct);
        var state = await store.GetSyncStateAsync(identity, ct);
        if (!state.RefreshPending) return;
        // Linked to ct, so caller cancellation still stops the wait, and the two-second cap limits
        // how long a write blocks on refresh.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        deadline.CancelAfter(TimeSpan.FromSeconds(2));
        SemaphoreSlim gate = _ownerGates.GetOrAdd(serverId, _ => new SemaphoreSlim(1));
        // Lets finally release the gate only if WaitAsync actually acquired it.
        var held = false;
        try
        {
            await gate.WaitAsync(deadline.Token);
            held = true;
            identity = await RequireAsync(serverId, epoch, deadline.Token);
            state = await store.GetSyncStateAsync(identity, deadline.Token);
            // Another holder, such as a running cycle, may already have synced while this call
            // waited.
            if (!state.RefreshPending) return;
            var connections = await managed.GetAsync(cancellationToken: deadline.Token);
            // Single throws if the re-fetched list no longer holds exactly one match, and that
            // exception is not swallowed below.
            ManagedServerView connection = connections.Servers.Single(s => s.ServerId == serverId);
            await SyncOneAsync(connection, null, null, deadline.Token);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested) { }
        finally { if (held) gate.Release(); }
        // Uses ct rather than the deadline, which may already be cancelled after a timeout.
        identity = await RequireAsync(serverId, epoch, ct);
        state = await store.GetSyncStateAsync(identity, ct);
        if (state.RefreshPending) throw new FederationAccessException("MetadataRefreshPending", 503, "The latest resource data is still syncing. The current view is retained; refresh before submitting the change again.");
    }
    public async Task<ReplicaIdentity> RequireAsync(string serverId, string epoch, CancellationToken ct)
    {
        var all = await managed.GetAsync(cancellationToken: ct);
        var connection = all.Servers.SingleOrDefault(s => s.ServerId == serverId);
        // Checks run in a fixed order: unmanaged, denied or locked gives 403, then registry denial
        // gives 403, then a missing epoch gives 503, then an epoch mismatch gives 409.
        if (connection == null || connection.State is ManagedServerState.Denied or ManagedServerState.Locked)
            throw new FederationAccessException("ManagedSourceDenied", 403, "This library is no longer managed by this device.");
        IReadOnlyList<MetadataReplicaRegistration> registrations = await registry.ReadAsync(ct);
        MetadataReplicaRegistration? registration = registrations.SingleOrDefault(e => e.ServerId == serverId);
        if (registration?.Denied == true)
            throw new FederationAccessException("ManagedSourceDenied", 403, "Library access was revoked. Check the device pairing.");
        // Example: a registration with an empty LibraryEpoch and ErrorCode null yields code
        // MetadataSyncPending, with its Error text if set.
        if (registration == null || string.IsNullOrEmpty(registration.LibraryEpoch))
            throw new FederationAccessException(registration?.ErrorCode ?? "MetadataSyncPending", 503,
                registration?.Error ?? "The library metadata is being prepared.");
        if (registration.LibraryEpoch != epoch)
            throw new FederationAccessException("LibraryEpochChanged", 409, "This library was replaced. Refresh its resources before continuing.");
        return new ReplicaIdentity(serverId, epoch);
    }

    /// <summary>
    /// Pausing is refused while a summary edit awaits sync; resuming is always allowed. Either
    /// change clears Error and ErrorCode.
    /// </summary>
    public async Task ControlAsync(string serverId, string epoch, bool paused, CancellationToken ct)
    {
        var identity = await RequireAsync(serverId, epoch, ct);
        await store.UpdateSyncStateAsync(identity, state =>
        {
            if (paused && state.SummaryEditPending) throw new FederationAccessException("MetadataRefreshPending", 409, "Wait for the edited item to sync before pausing.");
            return state with { Paused = paused, Error = null, ErrorCode = null };
        }, ct);
    }

    public async Task RunCycleAsync(Func<string, long, Task>? progress, Func<Task>? yield, CancellationToken ct)
    {
        if (!await _cycle.WaitAsync(0, ct)) return;
        try
        {
            var all = await managed.GetAsync(cancellationToken: ct);
            // At most the first 1024 servers are visited per cycle.
            foreach (var connection in all.Servers.Take(1024))
            {
                if (yield != null) await yield();
                SemaphoreSlim gate = _ownerGates.GetOrAdd(connection.ServerId, _ => new SemaphoreSlim(1));
                // A server whose gate is held by a lease or refresh is skipped rather than waited
                // on.
                if (!await gate.WaitAsync(0, ct)) continue;
                try { await SyncOneAsync(connection, progress, yield, ct); }
                finally { gate.Release(); }
            }
        }
        finally { _cycle.Release(); }
    }

    /// <summary>
    /// Example: with the same generation, Complete true, no cursor and equal catalog revisions,
    /// checkpoint sequence 10 against head 8 is caught up. Sequence 7 is not.
    /// </summary>
    public static bool IsCaughtUp(ReplicaCheckpoint checkpoint, ReplicaCheckpoint head) =>
        checkpoint.Generation == head.Generation && checkpoint.Complete && checkpoint.Cursor == null &&
        checkpoint.Sequence >= head.Sequence && !(checkpoint.CatalogRevision < head.CatalogRevision);

    private static void ValidateResponseSize(ManagedServerResponse response, long limit)
    {
        // A null body counts as over budget. The limit is in UTF-8 bytes, so a two-byte character
        // uses two bytes of it.
        if (response.Body == null || Encoding.UTF8.GetByteCount(response.Body) > limit)
            throw new ReplicaBudgetExceededException("The metadata response exceeds its byte budget.");
    }

    private static void ThrowResponse(ManagedServerResponse response, long maximumBytes)
    {
        if (response.StatusCode is >= 200 and < 300)
        {
            ValidateResponseSize(response, maximumBytes);
            // MaxDepth makes the reader throw on JSON nested more than 64 levels deep.
            using var reader = new JsonTextReader(new StringReader(response.Body ?? ""))
            {
                MaxDepth = 64
            };
            // A body that is empty, or not an object, returns without any code check.
            if (!reader.Read() || reader.TokenType != JsonToken.StartObject)
                return;
            while (reader.Read() && reader.TokenType != JsonToken.EndObject)
            {
                if (reader.TokenType != JsonToken.PropertyName || reader.Depth != 1) continue;
                // Matching is case-insensitive, so "Code" also counts.
                var isCode = string.Equals(reader.Value as string, "code", StringComparison.OrdinalIgnoreCase);
                if (!reader.Read()) break;
                if (isCode)
                {
                    // Json.NET reads integers as long, hence 0L. Only integer 0 or string "0"
                    // pass; 0.0, "00", null or an object throw 502.
                    if (reader.TokenType != JsonToken.Integer || !Equals(reader.Value, 0L))
                    {
                        if (reader.TokenType != JsonToken.String || !Equals(reader.Value, "0"))
                            throw new FederationAccessException("MetadataSyncFailed", StatusCodes.Status502BadGateway,
                                "The source did not complete the metadata request. The saved checkpoint is retained.");
                    }
                    continue;
                }
                // Skipping whole values keeps properties nested inside other properties from being
                // mistaken for the top-level code.
                reader.Skip();
            }
            // A 2xx object with no code property counts as success.
            return;
        }

        // The original status is passed through, so a 500 becomes MetadataSyncFailed with status
        // 500.
        var code = response.StatusCode switch
        {
            StatusCodes.Status401Unauthorized or StatusCodes.Status403Forbidden => "ManagedSourceDenied",
            StatusCodes.Status404NotFound => "ManagementUpdateRequired",
            StatusCodes.Status409Conflict => "MetadataGenerationChanged",
            StatusCodes.Status413RequestEntityTooLarge => "MetadataPageTooLarge",
            _ => "MetadataSyncFailed"
        };
        var message = response.StatusCode switch
        {
            StatusCodes.Status401Unauthorized or StatusCodes.Status403Forbidden =>
                "This device no longer allows library access.",
            StatusCodes.Status404NotFound => "Update this device to synchronize library metadata.",
            StatusCodes.Status409Conflict => "The library metadata changed. Synchronization will resume with its current version.",
            StatusCodes.Status413RequestEntityTooLarge => "One resource exceeds the metadata size limit. Its data has not been skipped.",
            _ => "The source did not complete the metadata request. The saved checkpoint is retained."
        };
        throw new FederationAccessException(code, response.StatusCode, message);
    }

    /// <summary>
    /// Releases its gate at most once. Exchange clears the field so a repeated dispose is harmless.
    /// Without that, the semaphore's count could rise above one and admit two holders.
    /// </summary>
    private sealed class OwnerLease(SemaphoreSlim gate) : IAsyncDisposable
    {
        private SemaphoreSlim? _gate = gate;
        public ValueTask DisposeAsync()
        {
            Interlocked.Exchange(ref _gate, null)?.Release();
            return ValueTask.CompletedTask;
        }
    }
}
