/*
 * Declares the DataSyncRestoreChoice enumeration at the data sync module root.
 */
namespace Galtevel.Modules.DataSync;

public enum DataSyncRestoreChoice
{
}
