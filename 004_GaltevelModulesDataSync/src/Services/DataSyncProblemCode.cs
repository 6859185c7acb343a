/*
 * Declares the DataSyncProblemCode enumeration for the data sync services.
 */
namespace Galtevel.Modules.DataSync.Services;

public enum DataSyncProblemCode
{
}
