using Galtevel.Abstractions.Components.Configuration;
using Galtevel.Abstractions.Models.Db;
using Galtevel.Abstractions.Models.Domain;
using Galtevel.Abstractions.Models.Domain.Constants;
using Galtevel.Abstractions.Services;
using Galtevel.RenviRix.Models.Constants.AdditionalItems;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;

namespace Galtevel.RenviRix.Business.Services;

/// <summary>The library's resources, kept in the Resources table.</summary>
public sealed class ResourceService(GaltevelDbContext db) : IResourceService
{
    public async Task<Resource?> Get(int id, ResourceAdditionalItem additionalItems) =>
        (await db.Resources.AsNoTracking().FirstOrDefaultAsync(r => r.Id == id))?.ToDomainModel();

    public async Task<List<Resource>> GetByKeys(int[] ids, ResourceAdditionalItem additionalItems = ResourceAdditionalItem.None) =>
        (await db.Resources.AsNoTracking().Where(r => ids.Contains(r.Id)).ToListAsync()).Select(r => r.ToDomainModel()).ToList();

    /// <summary>The video and audio files under the resource's path, in path order.</summary>
    public async Task<List<PlayableItem>> DiscoverPlayableItems(int resourceId, CancellationToken ct)
    {
        var resource = await Get(resourceId, ResourceAdditionalItem.None);
        if (resource is not { HasLocalPath: true }) return [];
        var files = Directory.Exists(resource.Path)
            ? Directory.EnumerateFiles(resource.Path!, "*", SearchOption.AllDirectories)
            : [resource.Path!];
        return files
            .Where(f => InternalOptions.VideoExtensions.Concat(InternalOptions.AudioExtensions)
                .Contains(Path.GetExtension(f), StringComparer.OrdinalIgnoreCase))
            .Order(StringComparer.Ordinal)
            .Select(f => new PlayableItem { Origin = DataOrigin.Filename, Key = f, DisplayName = Path.GetFileName(f) })
            .ToList();
    }

    public async Task MarkPlayed(IReadOnlyDictionary<int, string> playedItemByResourceId)
    {
        var ids = playedItemByResourceId.Keys.ToArray();
        var now = DateTime.UtcNow;
        foreach (var resource in await db.Resources.Where(r => ids.Contains(r.Id)).ToListAsync())
        {
            resource.PlayedAt = now;
            resource.LastPlayedItem = playedItemByResourceId[resource.Id];
        }

        await db.SaveChangesAsync();
    }
}

/// <summary>Resolves the resource-profile settings that apply to a resource.</summary>
public sealed class ResourceProfileService(GaltevelDbContext db) : IResourceProfileService
{
    /// <summary>
    /// A profile applies when it is this device's own (no source device) and its search matches
    /// every resource (none, or an empty one); the first such profile that sets playable files wins.
    /// </summary>
    public async Task<ResourceProfilePlayableFileOptions> GetEffectivePlayableFileOptions(Resource resource)
    {
        var options = await FromPlayableFileSettings<ResourceProfilePlayableFileOptions>();
        return options is null ? new ResourceProfilePlayableFileOptions() : options with { UserOverrideActive = true };
    }

    /// <summary>
    /// Profiles keep no column of their own for players, so the players are read from the same
    /// playable-file settings JSON (its "players" list) of the same applying profile.
    /// </summary>
    public Task<ResourceProfilePlayerOptions?> GetEffectivePlayerOptions(Resource resource) =>
        FromPlayableFileSettings<ResourceProfilePlayerOptions>();

    private async Task<T?> FromPlayableFileSettings<T>() where T : class
    {
        var profiles = await db.ResourceProfiles.AsNoTracking()
            .Where(p => p.PlayableFileSettingsJson != null && p.SourceDeviceId == null)
            .OrderBy(p => p.Id).ToListAsync();
        var profile = profiles.FirstOrDefault(p => string.IsNullOrWhiteSpace(p.SearchJson) || p.SearchJson.Trim() == "{}");
        return profile is null ? null : JsonConvert.DeserializeObject<T>(profile.PlayableFileSettingsJson!);
    }
}

public static class ResourceExtensions
{
    public static Resource ToDomainModel(this ResourceDbModel db) => new()
    {
        Id = db.Id,
        Path = db.Path,
        ParentId = db.ParentId,
        CreatedAt = db.CreatedAt,
        UpdatedAt = db.UpdatedAt,
        PlayedAt = db.PlayedAt
    };
}
