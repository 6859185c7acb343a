namespace Galtevel.Abstractions.Models.Domain.Constants;

/// <summary>The pools that resource properties belong to, the keys of Resource.Properties.</summary>
public enum PropertyPool
{
    Internal = 1
}

/// <summary>The properties of the internal pool.</summary>
public enum InternalProperty
{
    Cover = 1
}
