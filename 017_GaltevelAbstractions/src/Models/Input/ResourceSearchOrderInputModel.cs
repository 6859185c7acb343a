using Galtevel.RenviRix.Models.Constants.Aos;

namespace Galtevel.Abstractions.Models.Input;

/// <summary>One sort key of a resource search.</summary>
public record ResourceSearchOrderInputModel
{
    public ResourceSearchSortableProperty Property { get; set; }
    public bool Asc { get; set; }
}
