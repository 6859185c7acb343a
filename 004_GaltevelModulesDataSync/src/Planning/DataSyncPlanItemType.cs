/*
 * Plan item type and held reason enumerations for data sync planning.
 */
namespace Galtevel.Modules.DataSync.Planning;

public enum DataSyncPlanItemType
{
}

public enum DataSyncHeldReason
{
}
