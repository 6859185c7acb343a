using Galtevel.Infrastructures.Components.App;
using Galtevel.Infrastructures.Components.App.Profiles;
using Microsoft.AspNetCore.Mvc.Testing;

// The factory points the program at its folders through process-wide environment variables, so
// the test classes run one after another.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Galtevel.Tests;

/// <summary>
/// The program from its own entry point, with its own data directory and workspace registry in a
/// temporary folder that is deleted afterwards.
/// </summary>
public sealed class GaltevelAppFactory : WebApplicationFactory<Galtevel.App.Program>
{
    private readonly bool _ownsRoot;

    /// <summary>With a root the factory starts on that folder and leaves it in place when disposed.</summary>
    public GaltevelAppFactory(string? root = null)
    {
        _ownsRoot = root == null;
        Root = root ?? Directory.CreateTempSubdirectory("galtevel-tests-").FullName;
        DataDirectory = Path.Combine(Root, "data");
        RegistryDirectory = Path.Combine(Root, "registry");
        Environment.SetEnvironmentVariable(AppDataLocator.EnvironmentVariable, DataDirectory);
        Environment.SetEnvironmentVariable(DesktopProfileRegistry.EnvironmentVariable, RegistryDirectory);
    }

    public string Root { get; }
    public string DataDirectory { get; }
    public string RegistryDirectory { get; }

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        if (disposing)
        {
            Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
            if (_ownsRoot)
                try { Directory.Delete(Root, true); } catch (IOException) { }
        }
    }
}
