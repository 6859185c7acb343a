using Galtevel.Modules.DataSync.Identity;
namespace Galtevel.Modules.DataSync.Merging;

/// <summary>
/// What the content stage needs to know about one link, assembled per pull/push pass (link
/// configuration is per-pass, `CLAUDE.md` → Architecture Note 5).
/// </summary>
/// <remarks>
/// `IsHeadless` is threaded <i>into</i> the context rather than consulted mid-pass from the live
/// `DeviceCapabilities` — the `DataSyncHeadlessDemotion` discipline (NOT copied: in DataSync the
/// demotion is already baked into `DataSyncLink.EffectiveMode`, so there is exactly one place it
/// happens, and `docs/.../NOTE-2026-07-13-headless-demotion.md` explains why exactly-one-place is
/// the rule). The merge engine and the per-kind codecs receive the flag here too, as plain data, and
/// must never ask `IDataSyncEnvironmentProbe` mid-pass — see the plan's
/// `DataSyncCaseDimensions.IsHeadless`.
/// </remarks>
public sealed record DataSyncLinkContext(
    int LinkId,
    string PeerNodeId,
    string PeerName,
    DataSyncLinkMode Mode,
    /// <summary>
    /// The demoted mode the pass actually runs in — <c>DataSyncLink.EffectiveMode</c> (§7.3). NOT
    /// derivable from <see cref="Mode"/> + <see cref="IsHeadless"/> inside the merge engine: that
    /// would re-implement the demotion in a second place, which is exactly the rule the headless-
    /// demotion design retired. <c>Dispatcher.BuildPullChain</c> already computes
    /// <c>link.EffectiveMode</c> and passes it straight to <c>PullDownPerspective</c>; this just
    /// threads it the last hop to the merge engine.
    /// </summary>
    DataSyncLinkMode EffectiveMode,
    /// <summary>The link's enabled sync kinds — <c>DataSyncLink.KindsJson</c>. §13—fires only for kinds in this set.</summary>
    IReadOnlyList<string> Kinds,
    /// <summary>The link's copy-once first-seen decisions — <see cref="DataSyncCopyOnce"/>.</summary>
    DataSyncCopyOnce CopyOnce,
    /// <summary>
    /// True when the relevant perspective runs headless — the merge engine demotes its own output to
    /// <see cref="DataSyncMergeRule.CollectForConfirmUpward"/> regardless of what the caller asked
    /// (today the <c>IDataSyncEnvironmentProbe.CanRunHeadless</c> branch inside
    /// <c>RunnerMerger.MergeKindCore</c>). Plain data, threaded in — see the class remarks.
    /// </summary>
    bool IsHeadless,
    /// <summary>
    /// This device's actor ID — <c>DataSyncIdentity.SelfActor</c>. Used when this pass mints new
    /// causality of its own (§13 promotion — <c>ApplyThenPropagateAsync</c>'s <c>nextBase.ActorId</c>).
    /// </summary>
    DataSyncActorId SelfActor,
    /// <summary>
    /// <c>DataSyncLink.OwnActorCountersJson</c>, parsed — the high-water marks from the previous
    /// transaction (§3.3). Also the correctness input for `PrecedenceMerge`/`FactClock.Compare`: a
    /// <c>DataSyncClock</c> built purely from a <c>DataSyncPeerBase.Clock</c> can never be
    /// <c>Dominates</c> another clock for any shared actor, so <c>ResolveSentence</c>'s precedence
    /// merge (Unit 20) would always see <c>Concurrent</c> and force every open item to a human.
    /// </summary>
    IReadOnlyDictionary<string, long> OwnActorCounters,
    /// <summary>
    /// The peer's actor ID. When this pass knows it (a record-backed <see cref="DataSyncMergeInput"/>
    /// pass), a new endpoint's per-link clock is seeded from <i>this</i> actor — not
    /// <c>SelfActor</c> — so a fact the peer authored stays at the peer's own actor on both sides,
    /// instead of being re-labelled as originated here (a value never changes AA&lt;-&gt;AA).
    /// </summary>
    string PeerActorId);
