namespace Galtevel.RenviRix.Models.Constants;

/// <summary>Built-in resource properties, by their id in the internal pool.</summary>
public enum ResourceProperty
{
    FileName = 15
}
