/*
 * Removes the given resource ids from stored comparison results and repairs every group they
 * touched, all inside one transaction. RemoveResourcesAsync records the affected group ids,
 * deletes the pairs and memberships that reference the ids, then reloads the surviving members and
 * pairs of those groups untracked. It passes each group to RepairGroup. RepairGroup calls
 * ConnectedGroups, a union-find, to split the survivors into components, deletes groups that fall
 * apart, keeps one component in the original group and moves every other component into a new
 * group. Most writes are bulk ExecuteUpdate/ExecuteDelete statements, so tracked entities in the
 * context are not refreshed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using Galtevel.Modules.Comparison.Components;
using Galtevel.Modules.Comparison.Models.Db;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;

namespace Galtevel.Modules.Comparison.Services;

/// <summary>
/// 资源被删除后对结果集的级联清理，把删除影响范围控制在直接关联的组内（DB 侧维护）：
/// 删除成员 + 任一端引用它的比较明细，再逐个修复受影响的组：
/// 没有幸存明细或不足 2 个成员 → 整组删除；幸存明细分成多个连通分量 → 额外的分量拆成独立的新组。
/// 调用方负责把被删资源从内存集合中等价地剔除（结果集内存镜像）。
/// </summary>
public static class ComparisonResultCleanup
{
    public static async Task RemoveResourcesAsync<TDbContext>(TDbContext db, int[] ids,
        CancellationToken ct = default) where TDbContext : DbContext, IComparisonDbContext
    {
        // An empty id array returns before any transaction is opened or any query runs.
        if (ids.Length == 0)
        {
            return;
        }

        // A transaction is opened only when none is already active. Otherwise tx is null, and
        // committing is left to whoever opened the outer transaction.
        await using var tx = db.Database.CurrentTransaction == null
            ? await db.Database.BeginTransactionAsync(ct)
            : null;

        // 删除组之前读出本次会实际触碰到的组：删除成员、或删除引用过本次资源 Id 的明细。
        // 只处理这些直接受影响的组本身，避免把整个比较关系网当成一个需要重建的连通单元。
        var affectedIds = await db.ComparisonResultGroupMembers
            .Where(m => ids.Contains(m.ResourceId)).Select(m => m.GroupId)
            .Union(db.ComparisonResultPairs
                .Where(p => ids.Contains(p.Resource1Id) || ids.Contains(p.Resource2Id)).Select(p => p.GroupId))
            .ToArrayAsync(ct);

        if (affectedIds.Length > 0)
        {
            // The affected ids had to be read before this point, because these deletes remove the
            // very rows that link the deleted resources to their groups.
            await db.ComparisonResultPairs
                .Where(p => ids.Contains(p.Resource1Id) || ids.Contains(p.Resource2Id)).ExecuteDeleteAsync(ct);
            await db.ComparisonResultGroupMembers
                .Where(m => ids.Contains(m.ResourceId)).ExecuteDeleteAsync(ct);

            // This reload runs after the deletes, so it sees only survivors. AsNoTracking fits
            // because later changes are made through bulk statements.
            var groups = await db.ComparisonResultGroups.AsNoTracking()
                .Where(g => affectedIds.Contains(g.Id)).ToListAsync(ct);
            var groupMembers = await db.ComparisonResultGroupMembers.AsNoTracking()
                .Where(m => affectedIds.Contains(m.GroupId)).ToListAsync(ct);
            var pairs = await db.ComparisonResultPairs.AsNoTracking().Where(p => affectedIds.Contains(p.GroupId))
                .Select(p => new { p.GroupId, p.Resource1Id, p.Resource2Id }).ToListAsync(ct);

            // Lookups return an empty sequence for a missing key, so a group left with no members
            // or no pairs reaches RepairGroup with empty input instead of failing.
            var membersByGroup = groupMembers.ToLookup(m => m.GroupId);
            var pairsByGroup = pairs.ToLookup(e => e.GroupId, e => (e.Resource1Id, e.Resource2Id));

            foreach (var g in groups)
            {
                await RepairGroup(db, g, membersByGroup[g.Id], pairsByGroup[g.Id], ct);
            }
        }

        if (tx != null)
        {
            await tx.CommitAsync(ct);
        }
    }

    /// <summary>
    /// 重新复原一个受影响的组：
    /// - 剩余成员数 &lt; 2 或没有幸存明细 → 删除整组；
    /// - 否则按幸存明细把仍有关系的成员划成连通分量；
    /// - 选定的一个分量留在原组；
    /// - 其余每个分量各自拆成一个新组。
    ///
    /// 每个分量的首选成员按稳定排序选出：
    /// IsSuggestedPrimary → PreferenceScore → ResourceId。
    /// </summary>
    static async Task RepairGroup<TDbContext>(TDbContext db, ComparisonResultGroupDbModel group,
        IEnumerable<ComparisonResultGroupMemberDbModel> groupMembers,
        IEnumerable<(int, int)> edges, CancellationToken ct) where TDbContext : DbContext, IComparisonDbContext
    {
        // Keyed by ResourceId, so a resource listed twice in one group would make ToDictionary
        // throw.
        var members = groupMembers.ToDictionary(m => m.ResourceId);
        // Components are ordered largest first, and ties go to the smaller minimum id: {7,9} and
        // {3,5} both have size 2, so {3,5} comes first.
        var components = ConnectedGroups(members.Keys, edges)
            .OrderByDescending(c => c.Count)
            .ThenBy(c => c.Min())
            .ToList();

        // 至少 2 个成员且仍有明细才构成比较组；不足则整组删除。
        if (members.Count < 2 || components.Count == 0)
        {
            // Memberships are deleted before the group row itself.
            await db.ComparisonResultGroupMembers.Where(m => m.GroupId == group.Id).ExecuteDeleteAsync(ct);
            await db.ComparisonResultGroups.Where(g => g.Id == group.Id).ExecuteDeleteAsync(ct);
            return;
        }

        // Example: member 4 (not suggested, score 10) and member 2 (suggested, score 1) gives 2.
        // With neither suggested and equal scores, the smaller id wins.
        int PickPrimary(List<int> ids) => ids.Select(id => members[id])
            .OrderByDescending(m => m.IsSuggestedPrimary)
            .ThenByDescending(m => m.PreferenceScore)
            .ThenBy(m => m.ResourceId)
            .First().ResourceId;

        // The kept component is the first one, in the sort order above, that contains a currently
        // suggested primary. If none does, the largest component is kept.
        var first = components.FirstOrDefault(c => c.Any(id => members[id].IsSuggestedPrimary)) ?? components[0];
        var firstPrimary = PickPrimary(first);

        // This resets the flag so exactly one member of the kept component is marked primary,
        // matching the group's ResourceId.
        await db.ComparisonResultGroupMembers.Where(m => m.GroupId == group.Id && first.Contains(m.ResourceId))
            .ExecuteUpdateAsync(m => m.SetProperty(x => x.IsSuggestedPrimary, x => x.ResourceId == firstPrimary), ct);
        await db.ComparisonResultGroups.Where(g => g.Id == group.Id)
            .ExecuteUpdateAsync(g => g.SetProperty(x => x.ResourceId, firstPrimary), ct);

        // Members with no surviving pair belong to no cluster and are removed from the group.
        var clustered = components.SelectMany(c => c).ToList();
        // The clustered list includes members of the other components, so they survive this delete
        // and are moved in the loop below.
        await db.ComparisonResultGroupMembers.Where(m => m.GroupId == group.Id && !clustered.Contains(m.ResourceId))
            .ExecuteDeleteAsync(ct);

        // 其余分量是独立分组，每个分量以稳定排序后的第一个成员为首选。
        foreach (var component in components.Where(c => c != first))
        {
            var primary = PickPrimary(component);

            var split = new ComparisonResultGroupDbModel()
            {
                ResourceId = primary,
            };
            db.ComparisonResultGroups.Add(split);
            // Saving here makes the new group's Id available for the bulk updates that follow.
            await db.SaveChangesAsync(ct);

            await db.ComparisonResultGroupMembers.Where(m => m.GroupId == group.Id && component.Contains(m.ResourceId))
                .ExecuteUpdateAsync(m => m.SetProperty(x => x.GroupId, split.Id)
                    .SetProperty(x => x.IsSuggestedPrimary, x => x.ResourceId == primary), ct);
            // A pair is moved only when both ends lie in this component. Surviving pairs never
            // cross components, so each one ends up with its component's group.
            await db.ComparisonResultPairs.Where(p => p.GroupId == group.Id &&
                                                      component.Contains(p.Resource1Id) && component.Contains(p.Resource2Id))
                .ExecuteUpdateAsync(p => p.SetProperty(x => x.GroupId, split.Id), ct);
        }
    }

    // 给定资源 id 集合（节点）及若干条无向边（资源 id 对），求得图被这些边切分成的连通分量。
    // 孤立点不构成分量；返回每个分量（至少 2 个成员）的成员 id 列表。
    internal static List<List<int>> ConnectedGroups(IEnumerable<int> resourceIds, IEnumerable<(int, int)> pairs)
    {
        // Each id starts as its own root.
        var parent = resourceIds.ToDictionary(id => id, id => id);

        int Find(int id)
        {
            while (id != parent[id])
            {
                // Each step repoints the node to its grandparent, which shortens later lookups.
                parent[id] = parent[parent[id]]; // 路径压缩
                id = parent[id];
            }

            return id;
        }

        foreach (var (a, b) in pairs)
        {
            // Self-pairs and pairs naming an id outside the node set are ignored.
            if (a == b || !parent.ContainsKey(a) || !parent.ContainsKey(b))
            {
                continue;
            }

            // Union: the root of a is attached under the root of b.
            parent[Find(a)] = Find(b);
        }

        // The keys are copied first because Find rewrites parent while grouping. Example: ids
        // {1,2,3,4} with pairs (1,2) and (2,3) give [[1,2,3]], and 4 is dropped as a singleton.
        return parent.Keys.ToArray().GroupBy(Find).Where(g => g.Count() > 1).Select(g => g.ToList()).ToList();
    }
}
