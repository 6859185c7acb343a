/*
 * Describes a plain string property: stored and shown as the same string, and searchable by Equals
 * or Contains, both ignoring case. A filter is evaluated either by IsMatch against one stored
 * value, or by EvaluateOnIndex against an index that maps values to sets of resource ids. A
 * keyword search always becomes a Contains filter. The index path lower-cases and trims only the
 * filter text and then compares ordinally, so it matches index keys only if they are already held
 * in lower case.
 */
using Galtevel.Abstractions.Models.Domain;
using Galtevel.Abstractions.Models.Domain.Constants;
using Galtevel.Modules.Property.Abstractions.Components;
using PropertyModel = Galtevel.Abstractions.Models.Domain.Property;

namespace Galtevel.Modules.Property.Components;

/// <summary>A text property: a string, searched by equality or by containing the filter's text, ignoring case.</summary>
public sealed class TextPropertyDescriptor(PropertyType type) : IPropertyDescriptor, IPropertySearchHandler, IPropertyIndexSearcher
{
    public PropertyType Type => type;
    public Type? OptionsType => null;
    public StandardValueType DbValueType => StandardValueType.String;
    public StandardValueType BizValueType => StandardValueType.String;

    public IReadOnlyDictionary<SearchOperation, PropertySearchOperationOptions> SearchOperations { get; } =
        new Dictionary<SearchOperation, PropertySearchOperationOptions>
        {
            [SearchOperation.Equals] = new(),
            [SearchOperation.Contains] = new()
        };

    /// <summary>
    /// No conversion happens: the business value is the stored string itself.
    /// </summary>
    public object? GetBizValue(PropertyModel property, object? dbValue) => dbValue;

    public ResourceSearchFilter? BuildSearchFilterByKeyword(PropertyModel property, string keyword) => new()
    {
        Property = property,
        PropertyPool = property.Pool,
        PropertyId = property.Id,
        Operation = SearchOperation.Contains,
        DbValue = keyword
    };

    /// <summary>
    /// Equals trims both sides and Contains trims neither. For example, " Abc " Equals "abc" is
    /// true, while "abc" Contains " b" is false. A non-string value or a null filter never matches.
    /// </summary>
    public bool IsMatch(object? dbValue, SearchOperation operation, string? filterDbValue) =>
        dbValue is string text && filterDbValue != null && operation switch
        {
            SearchOperation.Equals => string.Equals(text.Trim(), filterDbValue.Trim(), StringComparison.OrdinalIgnoreCase),
            SearchOperation.Contains => text.Contains(filterDbValue, StringComparison.OrdinalIgnoreCase),
            _ => false
        };

    public HashSet<int>? EvaluateOnIndex(ResourceSearchFilter filter, IReadOnlyDictionary<string, HashSet<int>> values,
        IReadOnlyList<KeyValuePair<IComparable, HashSet<int>>>? ranges, HashSet<int> all)
    {
        // A filter " A " becomes the key "a". A null DbValue becomes "", which every key contains,
        // so Contains then returns the ids under every indexed value.
        var key = filter.DbValue?.Trim().ToLowerInvariant() ?? "";
        // Each result is a new set, so callers may change it without touching the index's sets.
        // Null for other operations means the index cannot answer that filter.
        return filter.Operation switch
        {
            SearchOperation.Equals => [.. values.GetValueOrDefault(key) ?? []],
            SearchOperation.Contains => [.. values.Where(v => v.Key.Contains(key, StringComparison.Ordinal)).SelectMany(v => v.Value)],
            _ => null
        };
    }
}
