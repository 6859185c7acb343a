/*
 * Bundles written byte pages with wire records, a content hash and total size.
 */
using System.Collections.Generic;

namespace Galtevel.Modules.DataSync.Wire;

public sealed record DataSyncWrittenKind(
    IReadOnlyList<byte[]> Pages,
    IReadOnlyList<DataSyncWireRecord> Records,
    string ContentHash,
    long TotalBytes);
