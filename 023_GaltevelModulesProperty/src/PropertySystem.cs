using Galtevel.Abstractions.Models.Domain;
using Galtevel.Abstractions.Models.Domain.Constants;
using Galtevel.Modules.Property.Abstractions.Components;
using Galtevel.Modules.Property.Components;
using Galtevel.RenviRix.Models.Constants;
using PropertyModel = Galtevel.Abstractions.Models.Domain.Property;

namespace Galtevel.Modules.Property;

/// <summary>The property types this program knows, the built-in properties, and filter evaluation on an index.</summary>
public static class PropertySystem
{
    private static readonly Dictionary<PropertyType, TextPropertyDescriptor> Descriptors =
        Enum.GetValues<PropertyType>().ToDictionary(t => t, t => new TextPropertyDescriptor(t));

    public static class Property
    {
        public static IPropertyDescriptor? TryGetDescriptor(PropertyType type) => Descriptors.GetValueOrDefault(type);

        public static IPropertyDescriptor GetDescriptor(PropertyType type) =>
            TryGetDescriptor(type) ?? throw new NotSupportedException($"Unknown property type {type}.");

        public static IPropertySearchHandler? TryGetSearchHandler(PropertyType type) => Descriptors.GetValueOrDefault(type);

        public static IPropertySearchHandler GetSearchHandler(PropertyType type) =>
            TryGetSearchHandler(type) ?? throw new NotSupportedException($"Property type {type} cannot be searched.");
    }

    public static class Builtin
    {
        /// <summary>The built-in property of the internal pool, or null when it is not one this program defines.</summary>
        public static PropertyModel? TryGet(ResourceProperty property) => property switch
        {
            ResourceProperty.FileName => new(PropertyPool.Internal, (int)property, PropertyType.SingleLineText, nameof(ResourceProperty.FileName), null, 0),
            _ => null
        };
    }

    public static class Search
    {
        /// <summary>The ids the filter matches on the index, or null when its property type cannot be evaluated there.</summary>
        public static HashSet<int>? EvaluateOnIndex(ResourceSearchFilter filter, IReadOnlyDictionary<string, HashSet<int>> values,
            IReadOnlyList<KeyValuePair<IComparable, HashSet<int>>>? ranges, HashSet<int> all) =>
            filter.Property is { } property && Property.TryGetDescriptor(property.Type) is IPropertyIndexSearcher searcher
                ? searcher.EvaluateOnIndex(filter, values, ranges, all)
                : null;
    }
}
