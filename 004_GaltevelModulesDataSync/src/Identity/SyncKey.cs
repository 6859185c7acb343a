/*
 * Sync identity records; SyncKey equality follows its Value string, as record equality does.
 */
namespace Galtevel.Modules.DataSync.Identity;

public sealed record SyncKey(string Value);

public sealed record DataSyncActorId;

public sealed record DataSyncVersionVector;

public sealed record DataSyncEditorRef;
