using Galtevel.Abstractions.Models.Domain.Constants;
using Galtevel.Abstractions.Models.Input;

namespace Galtevel.Service.Models.Input;

/// <summary>A resource search: a keyword on file names, a filter group, and the page to read.</summary>
public record ResourceSearchInputModel
{
    public string? Keyword { get; set; }
    public ResourceSearchFilterGroupInputModel? Group { get; set; }
    public int Page { get; set; }
    public int PageSize { get; set; }
    public ResourceSearchOrderInputModel[]? Orders { get; set; }
    public List<ResourceTag>? Tags { get; set; }
    /// <summary>Device scopes; a search of a metadata replica takes them resolved, so they stay null there.</summary>
    public string? Owner { get; set; }
    public string[]? DeviceIds { get; set; }
    public string? ListSessionId { get; set; }

    /// <summary>Reads the first page of 20 when the page or its size is not given.</summary>
    public void StandardPageable()
    {
        if (Page < 1) Page = 1;
        if (PageSize < 1) PageSize = 20;
    }
}

public record ResourceSearchFilterGroupInputModel
{
    public bool Disabled { get; set; }
    public SearchCombinator Combinator { get; set; } = SearchCombinator.And;
    public List<ResourceSearchFilterInputModel>? Filters { get; set; }
    public List<ResourceSearchFilterGroupInputModel>? Groups { get; set; }
}

/// <summary>One filter: a property of a pool, the operation and the value it is compared with.</summary>
public record ResourceSearchFilterInputModel
{
    public PropertyPool? PropertyPool { get; set; }
    public int? PropertyId { get; set; }
    public SearchOperation? Operation { get; set; }
    public string? DbValue { get; set; }
    public bool Disabled { get; set; }
    public string? Owner { get; set; }
}
