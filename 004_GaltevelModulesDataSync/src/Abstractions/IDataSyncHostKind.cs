namespace Galtevel.Modules.DataSync.Abstractions;

/// <summary>Whether the instance that hosts data sync is a headless server.</summary>
public interface IDataSyncHostKind
{
    bool IsHeadless { get; }
}
