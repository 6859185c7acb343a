using Galtevel.Modules.Property.Models.View;
using Galtevel.Service.Models.Input;

namespace Galtevel.Service.Models.View;

/// <summary>A resource search as a library resolves it: each filter with the property it names, null when the library has none.</summary>
public record ResourceSearchViewModel
{
    public string? Keyword { get; set; }
    public List<ResourceSearchFilterViewModel> Filters { get; set; } = [];
    public int Page { get; set; }
    public int PageSize { get; set; }
}

public record ResourceSearchFilterViewModel(ResourceSearchFilterInputModel Filter, PropertyViewModel? Property);
