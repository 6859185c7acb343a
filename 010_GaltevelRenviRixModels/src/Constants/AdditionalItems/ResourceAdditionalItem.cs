namespace Galtevel.RenviRix.Models.Constants.AdditionalItems;

/// <summary>What to load with a resource beyond its own row.</summary>
[Flags]
public enum ResourceAdditionalItem
{
    None = 0
}
