/*
 * Data shapes for a local metadata replica: paged search results, change batches tied to
 * checkpoints, status and sync-state snapshots, stored resource rows, and errors for a missing
 * replica, a checkpoint mismatch or an exceeded budget.
 */
using System;
using System.Collections.Generic;

namespace Galtevel.Service.Components.Federation.MetadataReplicas;

public sealed record ReplicaSearchResult(
    IReadOnlyList<string> ResourceJson,
    long TotalCount,
    int Page,
    int PageSize,
    long Sequence
);

/// <summary>
/// Expected may be null while Next is required; resources are deleted by int id, catalogs by key.
/// </summary>
public sealed record ReplicaBatch(
    ReplicaCheckpoint? Expected,
    ReplicaCheckpoint Next,
    IReadOnlyList<ReplicaResource> Upserts,
    IReadOnlyList<int> Deletes,
    IReadOnlyList<ReplicaCatalog> CatalogUpserts,
    IReadOnlyList<ReplicaCatalogKey> CatalogDeletes
);

public sealed record ReplicaStatus(
    ReplicaCheckpoint Checkpoint,
    string? ActiveGeneration,
    long ResourceCount,
    long ActiveSequence,
    long StagedResourceCount = 0
);

/// <summary>
/// Every field has a default, so a bare instance means unpaused, online, error-free and nothing
/// pending.
/// </summary>
public sealed record ReplicaSyncState(
    bool Paused = false,
    DateTimeOffset? LastSyncedAtUtc = null,
    string? ErrorCode = null,
    string? Error = null,
    bool IsOffline = false,
    bool RefreshPending = false,
    bool CatchupPending = false,
    bool SummaryEditPending = false
);

public sealed record ReplicaResourceRow(int ResourceId, long Revision, string ResourceJson);

public sealed class ReplicaNotReadyException() : InvalidOperationException("This library has no completed local metadata replica.");

public sealed class ReplicaCheckpointConflictException() : InvalidOperationException("The metadata replica checkpoint changed; reload it before retrying.");

/// <summary>
/// The caller supplies this message; all three exceptions can be caught as
/// InvalidOperationException.
/// </summary>
public sealed class ReplicaBudgetExceededException(string message) : InvalidOperationException(message);
