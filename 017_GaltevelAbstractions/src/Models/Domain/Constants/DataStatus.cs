namespace Galtevel.Abstractions.Models.Domain.Constants;

/// <summary>Whether a piece of resource data (for example a cover) can be read now.</summary>
public enum DataStatus
{
    Ready = 1
}
