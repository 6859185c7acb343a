namespace Galtevel.RenviRix.Business.Components.Dependency.Models;

/// <summary>
/// A platform a dependent component runs on: operating system, architecture, optionally the C
/// runtime and the least OS version, and whether the program can install it there itself.
/// </summary>
public record DependentComponentTarget
{
    public string Os { get; init; } = null!;
    public string Architecture { get; init; } = null!;
    public string? Runtime { get; init; }
    public string? MinimumVersion { get; init; }
    public bool CanAutoInstall { get; init; } = true;
}
