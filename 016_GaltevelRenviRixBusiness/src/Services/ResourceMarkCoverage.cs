/*
 * Builds and caches a predicate that reports whether a path, flagged as file or not, is covered by
 * any live resource mark. ReadAsync loads path marks from an in-memory cache service, and loads
 * extension groups only when there are marks. Under a lock it compares both against the last
 * snapshot and returns the cached predicate when the inputs are unchanged. Otherwise it resolves
 * each mark's config through ResourceMarkRules.Resolve, logs and skips invalid marks, and gives
 * every matcher the paths of the boundary marks. It then stores the new snapshot and the new
 * predicate together.
 */
using Galtevel.Abstractions.Extensions;
using Galtevel.Abstractions.Models.Db;
using Galtevel.Abstractions.Models.Domain;
using Galtevel.Abstractions.Models.Domain.Constants;
using Galtevel.RenviRix.Business.Components.Resolvers;
using Bootstrap.Components.Orm;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Galtevel.RenviRix.Business.Services;

internal sealed class ResourceMarkCoverage(ILogger<ResourceMarkCoverage> logger)
{
    private readonly object _gate = new();
    private Definition[] _marks = [];
    private ExtensionGroupDbModel[] _groups = [];
    /// <summary>
    /// With no marks, the first call finds the empty snapshot unchanged and returns this reject-all
    /// predicate.
    /// </summary>
    private Func<string, bool, bool> _matches = static (_, _) => false;

    public async Task<Func<string, bool, bool>> ReadAsync(
        IServiceProvider services,
        CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();

        var markRecords = await services
            .GetRequiredService<FullMemoryCacheResourceService<GaltevelDbContext, PathMarkDbModel, int>>()
            .GetAll();
        // Ordering by Id keeps the snapshot comparison independent of the order in which the cache
        // returns records.
        var marks = markRecords
            .Where(m => m.Type == PathMarkType.Resource && !m.IsDeleted && m.SyncStatus != PathMarkSyncStatus.Delete)
            .OrderBy(m => m.Id)
            .Select(m => new Definition(m.Id, m.Path, m.ConfigJson))
            .ToArray();
        // Groups only serve to expand mark configs, so they are not fetched when no mark survives
        // the filter.
        var groups = marks.Length == 0
            ? []
            : (await services
                .GetRequiredService<FullMemoryCacheResourceService<GaltevelDbContext, ExtensionGroupDbModel, int>>()
                .GetAll()).OrderBy(g => g.Id).ToArray();

        lock (_gate)
        {
            // Definition is a record, so marks compare by Id, Path and ConfigJson values.
            if (_marks.SequenceEqual(marks) && _groups.SequenceEqual(groups))
            {
                return _matches;
            }

            var groupById = groups.ToDictionary(g => g.Id, g => g.ToDomainModel());
            var resolved = new List<(Definition Mark, ResourceMarkConfig Config)>();
            foreach (var mark in marks)
            {
                try
                {
                    resolved.Add((mark, ResourceMarkRules.Resolve(mark.Id, mark.ConfigJson, groupById)));
                }
                catch (Exception ex) when (ex is Newtonsoft.Json.JsonException or InvalidOperationException or ArgumentException)
                {
                    logger.LogWarning(ex, "Ignoring invalid resource mark {MarkId} in coverage", mark.Id);
                }
            }

            // Boundaries come only from marks that resolved, so a mark with a broken config never
            // acts as a boundary for the others.
            var boundaries = resolved
                .Where(x => x.Config.IsResourceBoundary)
                .Select(x => x.Mark.Path)
                .ToArray();

            var rules = new List<Func<string, bool, bool>>();
            foreach (var (mark, config) in resolved)
            {
                try
                {
                    rules.Add(ResourceMarkPathMatcher.Create(mark.Path, config, boundaries));
                }
                catch (ArgumentException ex)
                {
                    logger.LogWarning(ex, "Ignoring invalid matching rule for resource mark {MarkId}", mark.Id);
                }
            }

            // The snapshot and the predicate are replaced together inside the lock, so a later
            // unchanged read returns the predicate built from this snapshot.
            _marks = marks;
            _groups = groups;
            // A null or empty path never matches; any other path matches when at least one rule
            // accepts it, and the closure keeps this call's rules list.
            _matches = (path, isFile) =>
                !string.IsNullOrEmpty(path) && rules.Any(rule => rule(path, isFile));
            return _matches;
        }
    }

    private sealed record Definition(int Id, string Path, string ConfigJson);
}
