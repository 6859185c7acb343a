/*
 * Declares the DataSyncItemAction enumeration among the data sync input models.
 */
namespace Galtevel.Modules.DataSync.Models.Input;

public enum DataSyncItemAction
{
}
