/*
 * Immutable record bundling an inbox entry's key, type, origin, subject path and payload with the
 * record's hash and version vector.
 */
using System.Text.Json.Nodes;
using Galtevel.Modules.DataSync.Identity;

namespace Galtevel.Modules.DataSync.Merging;

/// <summary>
/// LocalKey, LocalVv and Token may be null; the other fields are non-nullable, and equality
/// compares every field by value.
/// </summary>
public sealed record DataSyncInboxDraft(
    string Kind,
    SyncKey Key,
    string? LocalKey,
    DataSyncInboxItemType Type,
    DataSyncInboxItemOrigin Origin,
    string SubjectPath,
    DataSyncInboxPayload Payload,
    string RecordHash,
    DataSyncVersionVector RecordVv,
    DataSyncVersionVector? LocalVv,
    DataSyncMergeFlags Flags,
    string? Token);
