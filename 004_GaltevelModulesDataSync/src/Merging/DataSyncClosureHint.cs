/*
 * Immutable record tying a kind and sync key to an inbox closure and an editor reference.
 */
using System.Text.Json.Nodes;
using Galtevel.Modules.DataSync.Identity;

namespace Galtevel.Modules.DataSync.Merging;

public sealed record DataSyncClosureHint(
    string Kind,
    SyncKey Key,
    DataSyncInboxClosure Closure,
    DataSyncEditorRef By);
