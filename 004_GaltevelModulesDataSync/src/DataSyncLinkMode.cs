/*
 * Declares the DataSyncLinkMode enumeration at the data sync module root.
 */
namespace Galtevel.Modules.DataSync;

public enum DataSyncLinkMode
{
}
