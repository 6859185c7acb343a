/*
 * Peer error code and request intent enumerations for the data sync runtime.
 */
namespace Galtevel.Modules.DataSync.Runtime;

public enum DataSyncPeerErrorCode
{
}

public enum DataSyncRequestIntent
{
}
