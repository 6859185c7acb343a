/*
 * Describes a resource search as a tree of filter groups. Each group joins its filters and nested
 * groups with one combinator, and the search adds ordering, paging, tags, an owner and device ids.
 */
using Galtevel.Abstractions.Models.Domain.Constants;
using Galtevel.Abstractions.Models.Input;

namespace Galtevel.Abstractions.Models.Domain;

/// <summary>A resource search with its filters bound to property definitions.</summary>
public record ResourceSearch
{
    public ResourceSearchFilterGroup? Group { get; set; }
    public ResourceSearchOrderInputModel[]? Orders { get; set; }
    public int PageIndex { get; set; }
    public int PageSize { get; set; }
    public List<ResourceTag>? Tags { get; set; }
    public string? Owner { get; set; }
    public string[]? DeviceIds { get; set; }
}

public record ResourceSearchFilterGroup
{
    public SearchCombinator Combinator { get; set; }
    public List<ResourceSearchFilter>? Filters { get; set; }
    /// <summary>
    /// Groups nest to any depth, so code that walks the tree must recurse through Groups as well as
    /// Filters.
    /// </summary>
    public List<ResourceSearchFilterGroup>? Groups { get; set; }
    /// <summary>
    /// Disabled lets a group stay in the tree while being marked off. Filters carry the same flag.
    /// </summary>
    public bool Disabled { get; set; }
}

public record ResourceSearchFilter
{
    /// <summary>
    /// Property holds the definition that PropertyPool and PropertyId name, and it may be null.
    /// </summary>
    public Property? Property { get; set; }
    public PropertyPool PropertyPool { get; set; }
    public int PropertyId { get; set; }
    public SearchOperation Operation { get; set; }
    /// <summary>
    /// The filter's operand is kept as a string in DbValue, and may be null.
    /// </summary>
    public string? DbValue { get; set; }
    public bool Disabled { get; set; }
    public string? Owner { get; set; }
}
