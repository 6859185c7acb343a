/*
 * Declares the DataSyncItemOutcome enumeration among the data sync abstraction models.
 */
namespace Galtevel.Modules.DataSync.Abstractions.Models;

public enum DataSyncItemOutcome
{
}
