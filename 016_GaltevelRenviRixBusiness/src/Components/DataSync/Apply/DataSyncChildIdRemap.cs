/*
 * Rewrites stored child ids after a synced entity's children change between two states. The
 * codec's map from old to new child ids drives two updates. First, the row's overlay is remapped
 * and is rewritten only if it differs. Second, when the map is non-empty, each peer base of the
 * row's kind whose sync key belongs to the row has its child map translated.
 */
using System.Linq.Expressions;
using Galtevel.RenviRix.Business.Components.DataSync.Persistence;
using Galtevel.Modules.DataSync.Abstractions;
using Galtevel.Modules.DataSync.Identity;
using Galtevel.Modules.DataSync.Models.Db;
using Microsoft.EntityFrameworkCore;

namespace Galtevel.RenviRix.Business.Components.DataSync.Apply;

/// <summary>
/// Carries the child-id remap produced by <see cref="IDataSyncKindCodec.MapChildrenByClass"/> onto a
/// materialized overlay and onto the synced entity's peer-base child maps. Overlay children whose id neither
/// survives in the new state nor has a remapped id are dropped.
/// </summary>
internal static class DataSyncChildIdRemap
{
    public static async Task ApplyAsync(
        DataSyncApplySession s, DataSyncEntityDbModel row, object? before, object? after, CancellationToken ct
    )
    {
        var adapter = s.Adapter(row.Kind);
        var map = adapter.Codec.MapChildrenByClass(before, after);
        var remaining = adapter.Codec.ChildrenOf(after).Select(c => c.Id)
            .ToHashSet(StringComparer.Ordinal);

        // An id still present in the new state is kept as is; otherwise the map's replacement is
        // used, and null means the child is dropped.
        string? Remap(string id) => remaining.Contains(id) ? id : map.GetValueOrDefault(id);

        var overlay = DataSyncStoredJson.ReadOverlay(row.OverlayJson);
        var materialized =
            new DataSyncOverlay(
                [
                    .. overlay.LocalOnlyChildren.Select(Remap).OfType<string>()
                        .Distinct(StringComparer.Ordinal)
                ],
                [
                    .. overlay.HeldChildren
                        .Select(h =>
                        {
                            var childId = Remap(h.ChildId);
                            return childId == null ? null : h with { ChildId = childId };
                        }).OfType<DataSyncHeldChild>().Distinct()
                ]
            );
        // The comparison is ordered, so removing a duplicate or changing an id both count as a
        // change and trigger the rewrite.
        if (
            !materialized.LocalOnlyChildren.SequenceEqual(overlay.LocalOnlyChildren, StringComparer.Ordinal)
            || !materialized.HeldChildren.SequenceEqual(overlay.HeldChildren)
        )
        {
            row.OverlayJson = DataSyncStoredJson.WriteOverlay(materialized);
            row.RawHash = null; // overlay feeds the applied-raw projection — re-project after the materialization
            row.UpdatedAtUtc = s.Now;
        }

        // With an empty map, every peer-base child map would come out identical, so the database
        // query is skipped.
        if (map.Count == 0)
            return;
        var keys = (await s.KeysOfAsync(row, ct))
            .All.Select(k => k.Value).ToList();
        var bases = await s.Db.DataSyncPeerBases.Where(b => b.Kind == row.Kind && keys.Contains(b.SyncKey))
            .ToListAsync(ct);
        foreach (var b in bases)
        {
            var childMap = DataSyncStoredJson.ReadChildMap(b.ChildMapJson);
            var updated = new Dictionary<string, string>(StringComparer.Ordinal);
            // Example: a child map {a: x} with map {x: y} becomes {a: y}; the next loop then adds
            // {x: y}, giving two entries, so the base is rewritten.
            foreach (var (child, remoteId) in childMap)
                updated[child] = map.GetValueOrDefault(remoteId, remoteId);
            foreach (var (localId, remoteId) in map)
                updated.TryAdd(localId, remoteId);
            // A base is rewritten only when an entry was added or a value changed, so unchanged
            // bases keep their timestamp.
            if (updated.Count != childMap.Count || !updated.All(p => childMap.TryGetValue(p.Key, out var was) && was == p.Value))
            {
                b.ChildMapJson = DataSyncStoredJson.WriteChildMap(updated);
                b.UpdatedAtUtc = s.Now;
            }
        }
    }
}
