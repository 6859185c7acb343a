/*
 * Builds a batch-play snapshot for a list of resource ids, in request order. For each id the
 * resource service returns, it collects launcher file keys, the effective player options and any
 * new players for one combined list. It also passes played markers back to the resource service.
 */
using Galtevel.Abstractions.Models.Domain;
using Galtevel.Abstractions.Services;
using Galtevel.Modules.Player.Abstractions.Components;
using Galtevel.RenviRix.Models.Constants.AdditionalItems;

namespace Galtevel.Modules.Player.Services;

/// <summary>
/// Batch play source backed by the app's IResourceService / IResourceProfileService: per resource,
/// local files come from the service's discovered playable items, and the player list is the
/// effective player options resolved through IResourceProfileService, deduplicated by executable path.
/// </summary>
public class ResourceBatchPlaySource(
    IResourceService resourceService,
    IResourceProfileService resourceProfileService) : IBatchPlayResourceSource
{
    public async Task<BatchPlayResourceSnapshot> GetSnapshotAsync(int[] resourceIds, CancellationToken ct)
    {
        var resources = await resourceService.GetByKeys(resourceIds, ResourceAdditionalItem.None);
        // Ids the service did not return are skipped in the loop. Duplicate ids are processed
        // again, adding a second files entry and overwriting the options entry.
        var byId = resources.ToDictionary(r => r.Id);

        var files = new List<BatchPlayResourceFiles>();
        var players = new List<MediaLibraryPlayer>();
        var optionsByResource = new Dictionary<int, ResourceProfilePlayerOptions>();
        // Players are merged across resources by executable path, ignoring case. The first
        // occurrence wins, so a later resource with the same path in other casing adds nothing.
        var covered = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var resourceId in resourceIds)
        {
            ct.ThrowIfCancellationRequested();
            if (!byId.TryGetValue(resourceId, out var resource)) continue;

            var playable = await resourceService.DiscoverPlayableItems(resourceId, ct);
            // Only items with origin LauncherV2 and a non-empty key contribute. The list may be
            // empty, but the resource still gets an entry.
            files.Add(new BatchPlayResourceFiles(resourceId,
                playable.Where(i => i.Origin == Galtevel.Abstractions.Models.Domain.Constants.DataOrigin.LauncherV2 &&
                                    !string.IsNullOrEmpty(i.Key))
                    .Select(i => i.Key!).ToList()));

            var effective =
                await resourceProfileService.GetEffectivePlayerOptions(resource);
            // A null result is stored as well and contributes no players.
            optionsByResource[resourceId] = effective;
            var players0 = effective?.Players ?? [];
            foreach (var player in players0)
                if (!string.IsNullOrWhiteSpace(player.ExecutablePath) && covered.Add(player.ExecutablePath))
                    players.Add(player);
        }

        return new BatchPlayResourceSnapshot(files, players, optionsByResource);
    }

    /// <summary>
    /// The map is passed straight through, and the cancellation token is not forwarded.
    /// </summary>
    public Task MarkPlayedAsync(IReadOnlyDictionary<int, string> playedByResourceId, CancellationToken ct)
        => resourceService.MarkPlayed(playedByResourceId);
}
