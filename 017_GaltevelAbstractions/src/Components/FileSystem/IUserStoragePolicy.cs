namespace Galtevel.Abstractions.Components.FileSystem;

/// <summary>Which paths the user lets the program touch, and for what.</summary>
public interface IUserStoragePolicy
{
    /// <summary>True when the user limited the program to some storage locations.</summary>
    bool IsRestricted { get; }

    bool IsPathAllowed(string path, UserStoragePurpose purpose);
}

public enum UserStoragePurpose
{
    FileRead = 1
}
