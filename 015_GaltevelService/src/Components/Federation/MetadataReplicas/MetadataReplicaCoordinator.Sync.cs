/*
 * Pulls one managed device's library metadata into the local replica store. The device's head
 * names the library epoch and the point to reach; pages are then requested from the stored
 * checkpoint and applied one at a time until the checkpoint catches up. The shared _active map
 * holds each server's current phase, so a failure can report where it stopped. Success clears
 * errors and pending flags. Known failures are written to the registration and, once the epoch is
 * known, to the sync state.
 */
using Galtevel.Modules.Federation.Security;
using Galtevel.Modules.RemoteAccess.Abstractions.Models;
using Newtonsoft.Json;

namespace Galtevel.Service.Components.Federation.MetadataReplicas;

public sealed partial class MetadataReplicaCoordinator
{
    /// <summary>The largest head or page answer read from a device: a page's byte budget with room for its JSON escaping.</summary>
    private const long MaximumResponseBytes = 4L * MetadataSourceFeed.MaximumPageBytes;

    /// <summary>
    /// Brings one device's replica up to the head of its feed, page by page. A paused replica is
    /// left as it is; a failure is kept in the registration and the sync state, a refusal marks the
    /// registration denied.
    /// </summary>
    private async Task SyncOneAsync(ManagedServerView connection, Func<string, long, Task>? progress, Func<Task>? yield,
        CancellationToken ct)
    {
        // Only active connections sync; for others nothing is touched.
        if (connection.State != ManagedServerState.Active) return;
        var serverId = connection.ServerId;
        _active[serverId] = "Head";
        long? activityId = null;
        ReplicaIdentity? identity = null;
        long processed = 0;
        try
        {
            var head = await ReadAsync<MetadataSourceManifest>(serverId, HttpMethod.Get, "/management/library/metadata/head", null, ct);
            identity = new ReplicaIdentity(serverId, head.Identity.LibraryEpoch);
            // The pause flag lives in the sync state of this epoch's replica, so it can only be
            // checked after the head has named the epoch.
            if ((await store.GetSyncStateAsync(identity, ct)).Paused) return;
            activityId = activity is null ? null : await activity.BeginAsync(serverId, head.Name ?? connection.Name, identity.LibraryEpoch, "Pages", ct);
            _active[serverId] = "Pages";
            var status = await store.GetStatusAsync(identity, ct);
            while (!IsCaughtUp(status.Checkpoint, head.Start))
            {
                if (yield != null) await yield();
                var batch = await ReadAsync<ReplicaBatch>(serverId, HttpMethod.Post, "/management/library/metadata/page",
                    JsonConvert.SerializeObject(new MetadataPageRequest(status.Checkpoint)), ct);
                await store.ApplyAsync(identity, batch, ct);
                // Counts items received, not the replica's size: a page of 3 upserts and 2 deletes
                // adds 5.
                processed += batch.Upserts.Count + batch.Deletes.Count;
                status = await store.GetStatusAsync(identity, ct);
                if (progress != null) await progress(head.Name ?? connection.Name, status.ResourceCount);
                // A next checkpoint that is complete and has no cursor ends a generation, and the
                // store activates it on apply; the loop stops here without comparing the status
                // again.
                if (batch.Next is { Complete: true, Cursor: null }) break;
            }

            // The registration is replaced whole, which drops any earlier denial or error.
            await registry.UpdateAsync(serverId, _ => new MetadataReplicaRegistration(serverId, identity.LibraryEpoch, head.Name), ct);
            await store.UpdateSyncStateAsync(identity, state => state with
            {
                LastSyncedAtUtc = DateTimeOffset.UtcNow, ErrorCode = null, Error = null, IsOffline = false,
                RefreshPending = false, CatchupPending = false, SummaryEditPending = false
            }, ct);
            _lastFailure.TryRemove(serverId, out _);
            if (activityId is { } id) await activity!.FinishAsync(id, "Completed", "Done", processed, status.ResourceCount, null, null, ct);
        }
        catch (Exception e) when (e is FederationAccessException or HttpRequestException or ReplicaCheckpointConflictException or JsonException or ReplicaBudgetExceededException)
        {
            // An access error keeps its own code, and ManagedSourceDenied also marks the
            // registration denied. An HttpRequestException gives ManagedSourceOffline and marks
            // the replica offline. A checkpoint conflict, bad JSON or an exceeded budget gives
            // MetadataSyncFailed.
            var code = (e as FederationAccessException)?.ErrorCode ?? (e is HttpRequestException ? "ManagedSourceOffline" : "MetadataSyncFailed");
            _lastFailure[serverId] = (e.Message, DateTimeOffset.UtcNow);
            // A server with no registration yet gets one named after the connection, so the
            // failure is still recorded.
            await registry.UpdateAsync(serverId, registration => (registration ?? new MetadataReplicaRegistration(serverId, null, connection.Name))
                with { Denied = code == "ManagedSourceDenied", ErrorCode = code, Error = e.Message }, ct);
            // A failure while reading the head leaves identity null, so only the registration
            // records it.
            if (identity is not null)
                await store.UpdateSyncStateAsync(identity, state => state with
                    { ErrorCode = code, Error = e.Message, IsOffline = e is HttpRequestException }, ct);
            // The stage reported is the phase _active held when the failure happened, Head or
            // Pages.
            if (activityId is { } id) await activity!.FinishAsync(id, "Failed", _active.GetValueOrDefault(serverId), processed, 0, code, e.Message, ct);
        }
        finally
        {
            // Runs on every exit, including the paused return, so a server never stays marked
            // busy.
            _active.TryRemove(serverId, out _);
        }
    }

    private async Task<T> ReadAsync<T>(string serverId, HttpMethod method, string path, string? json, CancellationToken ct)
    {
        var response = await managed.SendAsync(serverId, method, path, json, ct);
        // ThrowResponse is given the size limit before anything is parsed.
        ThrowResponse(response, MaximumResponseBytes);
        // A body that deserializes to null becomes a JsonSerializationException, which the sync's
        // catch reports as MetadataSyncFailed.
        return JsonConvert.DeserializeObject<T>(response.Body) ?? throw new JsonSerializationException("The device sent no metadata.");
    }
}
