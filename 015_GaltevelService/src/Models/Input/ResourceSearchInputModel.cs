using Galtevel.Abstractions.Models.Domain.Constants;

namespace Galtevel.Service.Models.Input;

/// <summary>A resource search: a keyword on file names, a filter group, and the page to read.</summary>
public record ResourceSearchInputModel
{
    public string? Keyword { get; set; }
    public ResourceSearchFilterGroupInputModel? Group { get; set; }
    public int Page { get; set; }
    public int PageSize { get; set; }
}

public record ResourceSearchFilterGroupInputModel
{
    public bool Disabled { get; set; }
    public List<ResourceSearchFilterInputModel>? Filters { get; set; }
    public List<ResourceSearchFilterGroupInputModel>? Groups { get; set; }
}

/// <summary>One filter: a property of a pool, the operation and the value it is compared with.</summary>
public record ResourceSearchFilterInputModel
{
    public PropertyPool? PropertyPool { get; set; }
    public int? PropertyId { get; set; }
    public int? Operation { get; set; }
    public string? DbValue { get; set; }
    public bool Disabled { get; set; }
}
