using Galtevel.Infrastructures.Components.App;

namespace Galtevel.Modules.Federation.Identity;

/// <summary>The folder of the data directory that federation keeps its files in.</summary>
public interface IFederationDataDirectory
{
    /// <summary>The folder's path, created when missing.</summary>
    string Ensure();
}

public sealed class FederationDataDirectory(AppService app) : IFederationDataDirectory
{
    public string Ensure() => Directory.CreateDirectory(Path.Combine(app.AppDataDirectory, "federation")).FullName;
}
