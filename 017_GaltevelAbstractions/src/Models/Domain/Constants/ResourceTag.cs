namespace Galtevel.Abstractions.Models.Domain.Constants;

/// <summary>Marks a resource carries, combined as flags.</summary>
[Flags]
public enum ResourceTag
{
    Pinned = 1
}
