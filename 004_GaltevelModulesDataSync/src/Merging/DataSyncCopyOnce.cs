namespace Galtevel.Modules.DataSync.Merging;

/// <summary>
/// §13 copy-once semantics, made declarative: a <c>(PeerNodeId, LocalEntryId) → LocalValueId</c>
/// map of earlier first-seen decisions plus the set of keys previously routed to
/// <see cref="DataSyncFirstSeenDecision.KeepBoth"/> — the only rule by which the content stage
/// overrides its own <c>(PeerNodeId, SyncKey) → LocalEntryId</c> binding (it creates a parallel one).
/// </summary>
/// <remarks>
/// The engine routes each newly-seen (unchanged-since-mapped, unmatched, no prior base) key through
/// the handler (see <see cref="DataSyncMergeResolution.FirstSeenDecision"/>) — a cached entry in
/// <see cref="Links"/> or <see cref="KeepBoth"/> short-circuits that call entirely, so a decision is
/// asked for once per key, not once per pass. A
/// key in neither has not been decided yet and gets a round-trip to the handler exactly once.
/// </remarks>
public sealed record DataSyncCopyOnce(
    /// <summary>(PeerNodeId, LocalEntryId) → LocalValueId — earlier <see cref="DataSyncFirstSeenDecision.CopyOnce"/> outcomes (link onto this value).</summary>
    IReadOnlyDictionary<(string PeerNodeId, string LocalEntryId), string> Links,
    /// <summary>Keys previously routed to <see cref="DataSyncFirstSeenDecision.KeepBoth"/> — never re-asked in either direction (§5.1).</summary>
    IReadOnlySet<(string PeerNodeId, string LocalEntryId)> KeepBoth);
