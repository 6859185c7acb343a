/*
 * Names undo actions, blocking reasons and states. Every enum starts at 1, so a default zero value
 * matches no member.
 */
namespace Galtevel.Modules.DataSync.Services;

public enum DataSyncUndoAction
{
    Remove = 1,

    Revert = 2,

    RemoveAliases = 3,

    Recreate = 4,

    Exclude = 5,
}

public enum DataSyncUndoBlock
{
    ChangedSinceImport = 1,

    InUse = 2,

    AddedOptionsInUse = 3,

    Missing = 4,
}

public enum DataSyncUndoState
{
    Available = 1,
    Undone = 2,
    Expired = 3,
}
