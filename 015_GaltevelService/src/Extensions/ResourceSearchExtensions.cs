using Galtevel.Abstractions.Models.Domain;
using Galtevel.Abstractions.Models.Domain.Constants;
using Galtevel.Service.Models.Input;

namespace Galtevel.Service.Extensions;

public static class ResourceSearchExtensions
{
    /// <summary>
    /// The group as a domain model, each filter bound to its property definition (null when the
    /// definitions lack it). The list session keeps no filter values of its own here, so it changes
    /// nothing.
    /// </summary>
    public static ResourceSearchFilterGroup ToDomainModel(this ResourceSearchFilterGroupInputModel group,
        Dictionary<PropertyPool, Dictionary<int, Property>>? properties, string? listSessionId) => new()
    {
        Combinator = group.Combinator,
        Disabled = group.Disabled,
        Groups = group.Groups?.Select(g => g.ToDomainModel(properties, listSessionId)).ToList(),
        Filters = group.Filters?.Select(f => new ResourceSearchFilter
        {
            Property = f.PropertyPool is { } pool && f.PropertyId is { } id
                ? properties?.GetValueOrDefault(pool)?.GetValueOrDefault(id)
                : null,
            PropertyPool = f.PropertyPool ?? default,
            PropertyId = f.PropertyId ?? 0,
            Operation = f.Operation ?? default,
            DbValue = f.DbValue,
            Disabled = f.Disabled,
            Owner = f.Owner
        }).ToList()
    };
}
