using Galtevel.Abstractions.Models.Domain;
using Galtevel.Abstractions.Models.Domain.Constants;
using PropertyModel = Galtevel.Abstractions.Models.Domain.Property;

namespace Galtevel.Modules.Property.Abstractions.Components;

/// <summary>What a property type stores: its options type and the standard value types of its stored and shown values.</summary>
public interface IPropertyDescriptor
{
    PropertyType Type { get; }
    Type? OptionsType { get; }
    StandardValueType DbValueType { get; }
    StandardValueType BizValueType { get; }

    object? GetBizValue(PropertyModel property, object? dbValue);
}

/// <summary>How a property type is searched: the operations it offers and how a stored value meets a filter.</summary>
public interface IPropertySearchHandler
{
    IReadOnlyDictionary<SearchOperation, PropertySearchOperationOptions> SearchOperations { get; }

    /// <summary>The filter a keyword search adds for this property, or null when the type takes no keyword.</summary>
    ResourceSearchFilter? BuildSearchFilterByKeyword(PropertyModel property, string keyword);

    bool IsMatch(object? dbValue, SearchOperation operation, string? filterDbValue);
}

/// <summary>
/// A descriptor that evaluates a filter on a property index: value keys (trimmed, lower-cased) and
/// comparable range values, each with the resource ids holding them. Null means it cannot.
/// </summary>
public interface IPropertyIndexSearcher
{
    HashSet<int>? EvaluateOnIndex(ResourceSearchFilter filter, IReadOnlyDictionary<string, HashSet<int>> values,
        IReadOnlyList<KeyValuePair<IComparable, HashSet<int>>>? ranges, HashSet<int> all);
}

/// <summary>ConvertProperty gives the property a filter's value is edited as, when it differs from the property.</summary>
public sealed record PropertySearchOperationOptions(Func<PropertyModel, PropertyModel>? ConvertProperty = null);
