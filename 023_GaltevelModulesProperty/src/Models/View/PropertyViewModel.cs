using Galtevel.Abstractions.Models.Domain.Constants;

namespace Galtevel.Modules.Property.Models.View;

/// <summary>A property a library's resources can be searched by: its pool, id, type and name.</summary>
public record PropertyViewModel
{
    public PropertyPool Pool { get; set; }
    public int Id { get; set; }
    public int Type { get; set; }
    public string? Name { get; set; }
}
