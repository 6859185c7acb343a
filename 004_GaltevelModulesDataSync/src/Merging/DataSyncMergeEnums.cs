/*
 * Merge enumerations for sides, child deletion, auto-apply, inbox items, pauses and
 * DataSyncVvRelation; DataSyncMergeFlags carries [Flags], so its values combine bitwise.
 */
namespace Galtevel.Modules.DataSync.Merging;

public enum DataSyncMergeSide
{
}

public enum DataSyncChildDeletionMode
{
}

public enum DataSyncAutoApplyPolicy
{
}

public enum DataSyncInboxItemType
{
}

public enum DataSyncInboxItemOrigin
{
}

public enum DataSyncInboxClosure
{
}

[Flags]
public enum DataSyncMergeFlags
{
}

public enum DataSyncPauseReason
{
}

public enum DataSyncVvRelation
{
}
