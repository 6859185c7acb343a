/*
 * Immutable record pairing a replica's identity, name and status with its sync state.
 */
namespace Galtevel.Service.Components.Federation.MetadataReplicas;

public sealed record ManagedMetadataStatus(ReplicaIdentity Identity, string Name, ReplicaStatus Data,
    ReplicaSyncState Sync, bool Denied = false, string? ActivePhase = null);
