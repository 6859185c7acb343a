namespace Galtevel.Abstractions.Models.Domain.Constants;

/// <summary>How a search filter compares a property's values with its own value.</summary>
public enum SearchOperation
{
    Equals = 1,
    Contains = 2
}

/// <summary>How a filter group joins its filters and child groups.</summary>
public enum SearchCombinator
{
    And = 1,
    Or = 2
}
