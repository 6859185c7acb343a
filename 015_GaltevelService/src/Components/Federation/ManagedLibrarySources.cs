/*
 * Immutable records listing library sources, each with server, epoch, locality, availability, and
 * optional error and metadata details.
 */
namespace Galtevel.Service.Components.Federation;

/// <summary>
/// Unless supplied, ContractVersion defaults to 1, and the error fields and Metadata default to
/// null.
/// </summary>
public sealed record ManagedLibrarySource(
    string ServerId,
    string Name,
    string LibraryEpoch,
    bool IsLocal,
    bool Available,
    string? ErrorCode = null,
    string? Error = null,
    int ContractVersion = 1,
    MetadataReplicas.ManagedMetadataStatus? Metadata = null);

public sealed record ManagedLibrarySources(
    IReadOnlyList<ManagedLibrarySource> Sources);
