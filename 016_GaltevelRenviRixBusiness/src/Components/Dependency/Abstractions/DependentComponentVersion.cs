namespace Galtevel.RenviRix.Business.Components.Dependency.Abstractions;

/// <summary>A version of a dependent component, with a text about it.</summary>
public record DependentComponentVersion
{
    public string Version { get; set; } = null!;
    public string? Description { get; set; }
}
