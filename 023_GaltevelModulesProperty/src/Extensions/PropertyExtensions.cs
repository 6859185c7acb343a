using Galtevel.Modules.Property.Models.View;
using PropertyModel = Galtevel.Abstractions.Models.Domain.Property;

namespace Galtevel.Modules.Property.Extensions;

public static class PropertyExtensions
{
    public static PropertyViewModel ToViewModel(this PropertyModel property) =>
        new() { Pool = property.Pool, Id = property.Id, Type = (int)property.Type, Name = property.Name };

    /// <summary>The ids of the values a reference (choice) property offers; text properties offer none.</summary>
    public static IEnumerable<string> GetReferenceValueIds(this PropertyModel property) => [];
}
