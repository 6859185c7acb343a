namespace Galtevel.RenviRix.Business.Components.Dependency.Discovery;

/// <summary>Finds an installed copy of a dependent component: where it is and its version.</summary>
public interface IDiscoverer
{
    Task<(string Path, string Version)?> Discover(string defaultDirectory, CancellationToken ct);
}
