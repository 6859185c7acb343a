/*
 * Sync overlay holding the ids of local-only children, plus held children, each keyed by ChildId.
 */
namespace Galtevel.Modules.DataSync.Abstractions;

public sealed record DataSyncOverlay(
    IReadOnlyList<string> LocalOnlyChildren,
    IReadOnlyList<DataSyncHeldChild> HeldChildren);

public sealed record DataSyncHeldChild(string ChildId);
