using Galtevel.Modules.Federation.Models;

namespace Galtevel.Service.Components.Federation.MetadataReplicas;

/// <summary>
/// The receiver-side derivative's description of the source it replicates.
/// </summary>
public sealed record MetadataSourceManifest(
    ReplicaIdentity Identity,
    ReplicaCheckpoint Start,
    string? Name = null,
    int ContractVersion = 1);

/// <summary>
/// Requests one page of metadata from Checkpoint; PageSize is 50 when the caller omits it.
/// </summary>
public sealed record MetadataPageRequest(
    ReplicaCheckpoint Checkpoint,
    int PageSize = 50);
