using Galtevel.Modules.DataSync.Abstractions;
using Galtevel.Modules.DataSync.Identity;
using Galtevel.Modules.DataSync.Wire;
namespace Galtevel.Modules.DataSync.Merging;

/// <summary>
/// Everything one merge pass reads, and nothing else from the store (§3.5 two-pass split) — the
/// content stage never looks up a <c>DataSyncBase</c> <i>while</i> merging; the orchestrator loads
/// these maps first and hands them in. This is what lets pass 1 and pass 2 run against identical
/// inputs. Immutable and store-free, so the whole pass is a pure function from this record to
/// <c>(MergeDecisions, MergeOutcome)</c>.
/// </summary>
public sealed record DataSyncMergeInput(
    DataSyncLinkContext Link,
    DataSyncStagedPull Incoming,
    IReadOnlyDictionary<string, DataSyncLocalKindState> Local,
    IReadOnlyDictionary<(string PeerNodeId, SyncKey Key), DataSyncPeerBase> Bases,
    IReadOnlyList<(string PeerNodeId, SyncKey Key)> PendingToMerge,
    IReadOnlyDictionary<string, IDataSyncKindCodec> Codecs,
    IReadOnlyDictionary<(string PeerNodeId, string LocalValueId), IReadOnlyDictionary<string, int>> ChildUsage,
    IReadOnlyDictionary<(string Kind, string ValueKey), int> ValueCounts,
    /// <summary>
    /// The structured mirror of <c>Local.Items[k].OpenItemId != null</c> — established in the same
    /// pass that established the <c>DataSyncOpenInboxItem</c>s. Stage 1 must not scan
    /// <c>DataSyncRecord.OpenSentencesJson</c> strings (§3.8).
    /// </summary>
    IReadOnlyList<DataSyncOpenInboxItem> OpenItems,
    DataSyncAutoApplyPolicy Policy,
    DataSyncLimits Limits);
