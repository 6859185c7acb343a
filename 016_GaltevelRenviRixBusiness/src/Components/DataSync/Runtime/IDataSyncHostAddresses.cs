namespace Galtevel.RenviRix.Business.Components.DataSync.Runtime;

/// <summary>The URLs at which peers can reach this instance for data sync.</summary>
public interface IDataSyncHostAddresses
{
    IReadOnlyList<string> GetReachableAddresses();
}
