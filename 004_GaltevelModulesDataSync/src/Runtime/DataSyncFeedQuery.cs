using System.Collections.Generic;

namespace Galtevel.Modules.DataSync.Runtime;

/// An optional filter over feed rows. `Since` maps stream keys to the
/// position to resume from; `Mode` selects the feed mode.
public sealed record DataSyncFeedQuery(
    string? Mode = null,
    IReadOnlyDictionary<string, long>? Since = null,
    string? ReaderActorId = null,
    string? ReaderState = null);
