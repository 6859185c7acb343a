/*
 * Records that identify a replica by server and library epoch, and describe its sync checkpoint.
 */
namespace Galtevel.Service.Components.Federation.MetadataReplicas;

public sealed record ReplicaIdentity(string ServerId, string LibraryEpoch);

public sealed record ReplicaCheckpoint(string? Generation, long Sequence, string? Cursor, bool Complete,
    long CatalogRevision = 0);
