namespace Galtevel.Abstractions.Components.FileSystem;

/// <summary>The user's rules for which paths the program may touch, and for what.</summary>
public interface IUserStoragePolicy
{
    bool IsRestricted { get; }
    bool IsPathAllowed(string path, UserStoragePurpose purpose);
    void EnsurePathAllowed(string path, UserStoragePurpose purpose);
    void EnsureTreeMutationAllowed(string path);
}

public enum UserStoragePurpose
{
    Read,
    FileRead,
    ContainerRead,
    ResourceIndex,
    ScriptExecution
}
