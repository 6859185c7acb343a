/*
 * Value records for a source head and per-resource changes, each carrying a revision, with the
 * change's summary kind optional.
 */
namespace Galtevel.Service.Components.Federation.MetadataReplicas;

public sealed record MetadataSourceHead(string Generation, long Revision, long CatalogRevision);

public sealed record MetadataSourceChange(int ResourceId, long Revision, string? SummaryKind = null);
