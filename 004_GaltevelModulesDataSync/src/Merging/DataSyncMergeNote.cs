/*
 * Immutable note holding a kind, an optional local key and name, a code and string arguments.
 */
namespace Galtevel.Modules.DataSync.Merging;

public sealed record DataSyncMergeNote(
    string Kind,
    string? LocalKey,
    string? Name,
    string Code,
    IReadOnlyDictionary<string, string> Args);
