/*
 * Immutable record of an inbox item: a long Id, an optional LinkId and Token, a sync key, type,
 * origin, subject path and record version vector.
 */
using Galtevel.Modules.DataSync.Identity;

namespace Galtevel.Modules.DataSync.Merging;

public sealed record DataSyncOpenInboxItem(
    long Id,
    int? LinkId,
    string Kind,
    SyncKey Key,
    DataSyncInboxItemType Type,
    DataSyncInboxItemOrigin Origin,
    string SubjectPath,
    string? Token,
    DataSyncVersionVector RecordVv);
