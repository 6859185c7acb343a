namespace Galtevel.Abstractions.Models.Domain.Constants;

/// <summary>Where a property is defined; a flags value so several pools can be asked for at once.</summary>
[Flags]
public enum PropertyPool
{
    Internal = 1,
    Reserved = 2,
    Custom = 4,
    All = Internal | Reserved | Custom
}

/// <summary>The properties of the internal pool.</summary>
public enum InternalProperty
{
    Cover = 1
}
