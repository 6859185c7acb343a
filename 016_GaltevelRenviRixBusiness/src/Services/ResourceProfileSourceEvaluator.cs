/*
 * Works out which stored resources each saved search profile matches. EvaluateAsync checks the
 * request limits, loads the resources that exist, and parses each profile's JSON filter into a
 * ResourceSearch. It parses them all against one property map, keyed by pool and then by property
 * id, and runs every search in one batch call. It then records, per resource, the ids of the
 * profiles it satisfied. ParseSearch validates the whole filter tree before converting it and adds
 * an OR group for the keyword. Bad or oversized input and regex timeouts are rethrown as
 * ArgumentException.
 */
using Galtevel.Abstractions.Models.Domain;
using Galtevel.Abstractions.Models.Domain.Constants;
using Galtevel.Abstractions.Services;
using Galtevel.RenviRix.Business.Components.Search;
using Galtevel.Modules.Property;
using Galtevel.Modules.Property.Abstractions.Services;
using Galtevel.Modules.Search.Extensions;
using Galtevel.Modules.Property.Extensions;
using Galtevel.Modules.Search.Models.Db;
using Galtevel.Modules.StandardValue.Extensions;
using Newtonsoft.Json;
using System.Text;
using System.Text.RegularExpressions;

namespace Galtevel.RenviRix.Business.Services;

public sealed class ResourceProfileSourceEvaluator : IResourceProfileSourceEvaluator
{
    /// <summary>
    /// Request limits. MaximumSearchBytes caps the summed UTF-8 size of all profile filters in
    /// EvaluateAsync, and also each single filter in ParseSearch.
    /// </summary>
    public const int MaximumResources = 256;
    public const int MaximumProfiles = 128;
    public const int MaximumSearchBytes = 1024 * 1024;
    private readonly IResourceService _resources;
    private readonly IPropertyService _properties;
    private readonly IResourceLegacySearchService _matcher;

    public ResourceProfileSourceEvaluator(IResourceService resources,
        IPropertyService properties, IResourceLegacySearchService matcher)
    {
        _resources = resources;
        _properties = properties;
        _matcher = matcher;
    }

    public async Task<ResourceProfileEvaluationResult> EvaluateAsync(
        ResourceProfileEvaluationInput input, CancellationToken cancellationToken = default)
    {
        // Null profiles are rejected before Id is read, and duplicate profile ids are rejected.
        // The byte total is summed as long so it cannot overflow int. Repeated resource ids are
        // allowed because they are deduplicated below.
        if (input.ResourceIds == null || input.Profiles == null ||
            input.ResourceIds.Length > MaximumResources ||
            input.Profiles.Length > MaximumProfiles ||
            input.ResourceIds.Any(id => id <= 0) ||
            input.Profiles.Any(p => p == null || p.Id <= 0) ||
            input.Profiles.Select(p => p.Id).Distinct().Count() != input.Profiles.Length ||
            input.Profiles.Sum(p => (long) Encoding.UTF8.GetByteCount(p.SearchJson ?? string.Empty)) >
            MaximumSearchBytes)
        {
            throw new ArgumentException(
                "The profile match request exceeds its limits or contains invalid identities.");
        }
        cancellationToken.ThrowIfCancellationRequested();
        // Requested ids that match no stored resource are dropped and never appear in the result.
        var existing = await _resources.GetByKeys(input.ResourceIds.Distinct().ToArray());
        // Every existing resource starts with an empty list, so one that matches no profile is
        // still reported with no profile ids.
        var matches = existing.ToDictionary(r => r.Id, _ => new List<int>());
        // With no resources or no profiles there is nothing to match, so the property lookup is
        // skipped.
        if (matches.Count == 0 || input.Profiles.Length == 0)
        {
            return Result(matches);
        }
        var propertyMap = await GetPropertyMap();
        var searches = new List<ResourceSearch>();
        foreach (var profile in input.Profiles)
        {
            cancellationToken.ThrowIfCancellationRequested();
            searches.Add(ParseSearch(profile.SearchJson, propertyMap));
        }
        try
        {
            // sets lines up with searches by index, which follows input.Profiles order. A null set
            // means the profile places no limit. Example: profiles with ids 7 and 9 and resources
            // 1 and 2; sets[0]={1} and sets[1]=null give 1→[7,9] and 2→[9].
            var sets = await _matcher.SearchManyAsync(existing, searches);
            cancellationToken.ThrowIfCancellationRequested();
            for (var p = 0; p < input.Profiles.Length; p++)
            {
                foreach (var id in matches.Keys)
                {
                    if (sets[p] == null || sets[p].Contains(id))
                    {
                        matches[id].Add(input.Profiles[p].Id);
                    }
                }
            }
        }
        catch (RegexMatchTimeoutException e)
        {
            throw new ArgumentException("A source filter's regular expression took too long to evaluate.", e);
        }
        return Result(matches);
    }

    public async Task<ResourceSearch> ParseSearchAsync(string searchJson,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var propertyMap = await GetPropertyMap();
        return ParseSearch(searchJson, propertyMap);
    }

    /// <summary>
    /// Properties are grouped by pool and then indexed by id, which lets a filter's pool and id
    /// pair be checked with two dictionary lookups.
    /// </summary>
    private async Task<Dictionary<PropertyPool, Dictionary<int, Property>>> GetPropertyMap() =>
        (await _properties.GetProperties(PropertyPool.All, true)).GroupBy(p => p.Pool)
            .ToDictionary(g => g.Key, g => g.ToDictionary(p => p.Id));

    private static ResourceSearch ParseSearch(string searchJson,
        Dictionary<PropertyPool, Dictionary<int, Property>> propertyMap)
    {
        // Checked again here because ParseSearchAsync reaches this method without going through
        // EvaluateAsync's checks.
        if (Encoding.UTF8.GetByteCount(searchJson ?? string.Empty) > MaximumSearchBytes)
        {
            throw new ArgumentException("The source filter exceeds its size limit.");
        }

        try
        {
            // Null or blank JSON yields an empty model with no filters. Unknown members are
            // rejected and nesting is capped at 32. The literal null deserializes to null and is
            // rejected as empty.
            var search = !string.IsNullOrWhiteSpace(searchJson)
                ? JsonConvert.DeserializeObject<ResourceSearchDbModel>(searchJson,
                    new JsonSerializerSettings
                    {
                        MaxDepth = 32,
                        MissingMemberHandling = MissingMemberHandling.Error
                    }) ?? throw new ArgumentException("The source filter is empty.")
                : new ResourceSearchDbModel();
            ValidateGroup(search.Group, propertyMap, 0);
            var result = search.ToDomainModel(propertyMap);
            if (!string.IsNullOrEmpty(search.Keyword))
            {
                // Builds one keyword filter per custom property whose type has a search handler.
                // OfType drops the nulls from handlers that yield none, and a missing Custom pool
                // leaves the list null.
                var internalFilters = propertyMap.GetValueOrDefault(PropertyPool.Custom)?.Values
                    .Select(p => PropertySystem.Property.TryGetSearchHandler(p.Type)
                        ?.BuildSearchFilterByKeyword(p, search.Keyword))
                    .OfType<ResourceSearchFilter>().ToList();
                internalFilters ??= new List<ResourceSearchFilter>();
                // The Internal pool must contain the Filename property, so the keyword always
                // searches file names.
                var filename = propertyMap[PropertyPool.Internal][(int) ResourceProperty.Filename];
                internalFilters.Add(PropertySystem.Property.GetSearchHandler(filename.Type)
                    .BuildSearchFilterByKeyword(filename, search.Keyword));
                var keywordGroup = new ResourceSearchFilterGroup
                {
                    Combinator = SearchCombinator.Or,
                    Filters = internalFilters
                };
                // With no structured group the keyword group stands alone. Otherwise both must
                // hold, joined by AND.
                result.Group = result.Group == null ? keywordGroup : new ResourceSearchFilterGroup
                {
                    Combinator = SearchCombinator.And,
                    Groups = [result.Group, keywordGroup]
                };
            }
            return result;
        }
        catch (Exception e) when (e is JsonException or FormatException or InvalidCastException or RegexParseException)
        {
            throw new ArgumentException("A source filter or its value is invalid.", e);
        }
    }

    private static ResourceProfileEvaluationResult Result(Dictionary<int, List<int>> matches) => new()
    {
        Matches = matches.Select(pair => new ResourceProfileResourceMatch
        {
            ResourceId = pair.Key,
            ProfileIds = pair.Value.ToArray()
        }).ToArray()
    };

    private static void ValidateGroup(ResourceSearchFilterGroupDbModel? group,
        Dictionary<PropertyPool, Dictionary<int, Property>> propertyMap, int depth)
    {
        // A disabled group is skipped whole, along with all its filters and child groups.
        if (group == null || group.Disabled) return;
        // Depth is 0 at the root and rejected above 24, so at most 25 levels of groups are
        // accepted.
        if (depth > 24 || !Enum.IsDefined(typeof(SearchCombinator), group.Combinator))
            throw new ArgumentException("The source filter group is invalid.");
        foreach (var filter in group.Filters ?? new List<ResourceSearchFilterDbModel>())
        {
            if (filter == null) throw new ArgumentException("A source filter is missing.");
            if (filter.Disabled) continue;
            // The filter must pass IsValid, name a known pool and property, and use an operation
            // that the property type's handler supports. The != true check also treats a missing
            // handler as unsupported.
            if (!filter.IsValid() ||
                !propertyMap.TryGetValue(filter.PropertyPool!.Value, out var properties) ||
                !properties.TryGetValue(filter.PropertyId!.Value, out var property) ||
                PropertySystem.Property.TryGetSearchHandler(property.Type)?.SearchOperations
                    .ContainsKey(filter.Operation!.Value) != true)
            {
                throw new ArgumentException(
                    "A source filter references a missing property or unsupported operation. Edit this profile using the source device's current fields.");
            }
            if (filter.Value != null)
            {
                // The value is checked against the operation's own value type when it declares
                // one, otherwise against the property type. A value that does not parse throws
                // here.
                var type = PropertySystem.Property.TryGetSearchHandler(property.Type)!
                    .SearchOperations[filter.Operation!.Value]?.AsType ?? property.Type;
                filter.Value.DeserializeAsStandardValue(type.GetDbValueType(), true);
                if (filter.Operation is SearchOperation.Matches or SearchOperation.NotMatches)
                {
                    // Building the regex only validates the pattern. A bad pattern raises
                    // RegexParseException, which ParseSearch converts.
                    _ = new Regex(filter.Value, RegexOptions.None, TimeSpan.FromSeconds(1));
                }
            }
        }
        foreach (var child in group.Groups ?? new List<ResourceSearchFilterGroupDbModel>())
        {
            if (child == null) throw new ArgumentException("A source filter group is missing.");
            // Recursion increases the depth by one per level of nesting, so the depth limit bounds
            // the recursion.
            ValidateGroup(child, propertyMap, depth + 1);
        }
    }
}
