namespace Galtevel.Abstractions.Components.FileSystem;

/// <summary>A folder the program keeps under its data directory.</summary>
public sealed record AppDataStorage(string Folder)
{
    /// <summary>The instance access password's hash.</summary>
    public static readonly AppDataStorage InstanceAccess = new("access");

    /// <summary>Paired remote devices and their keys.</summary>
    public static readonly AppDataStorage RemoteAccess = new("remote-access");

    public string GetPath(string dataDirectory, string fileName) => Path.Combine(dataDirectory, Folder, fileName);
}
