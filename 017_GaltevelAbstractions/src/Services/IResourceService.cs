using Galtevel.Abstractions.Models.Domain;
using Galtevel.RenviRix.Models.Constants.AdditionalItems;

namespace Galtevel.Abstractions.Services;

public interface IResourceService
{
    Task<Resource?> Get(int id, ResourceAdditionalItem additionalItems);
    Task<List<Resource>> GetByKeys(int[] ids, ResourceAdditionalItem additionalItems = ResourceAdditionalItem.None);
    Task<List<PlayableItem>> DiscoverPlayableItems(int resourceId, CancellationToken ct);

    /// <summary>Records, for each resource id, the item that was played and when.</summary>
    Task MarkPlayed(IReadOnlyDictionary<int, string> playedItemByResourceId);
}

public interface IResourceProfileService
{
    /// <summary>
    /// The playable-file options in effect for a resource: those of the first local profile that
    /// applies to it and sets them, else the defaults (every browser file).
    /// </summary>
    Task<ResourceProfilePlayableFileOptions> GetEffectivePlayableFileOptions(Resource resource);

    /// <summary>The player options in effect for a resource, or null when no profile sets them.</summary>
    Task<ResourceProfilePlayerOptions?> GetEffectivePlayerOptions(Resource resource);
}
