namespace Galtevel.Modules.Player.Abstractions.Components;

/// <summary>Finds a player's executable: a full path as given, or a name on the PATH.</summary>
public interface IPlayerExecutableLocator
{
    string? Locate(string executable);
}

/// <summary>Starts a player with the files to play.</summary>
public interface IBatchPlayProcessLauncher
{
    void Launch(string executable, IReadOnlyList<string> files);
}

/// <summary>Keeps the files a player can open on this device.</summary>
public interface IBatchPlayFileResolver
{
    IReadOnlyList<string> Resolve(IEnumerable<string> files);
}
