namespace Galtevel.Abstractions.Models.Domain.Constants;

/// <summary>The kind of value a property holds.</summary>
public enum PropertyType
{
    SingleLineText = 1,
    MultilineText = 2
}
