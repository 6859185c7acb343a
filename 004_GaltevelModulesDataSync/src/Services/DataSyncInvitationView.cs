/*
 * Immutable records that carry data-sync grants, readers and invitations as plain values.
 */
using System;
using System.Collections.Generic;

namespace Galtevel.Modules.DataSync.Services;

public sealed record DataSyncGrantView(string NodeId, string Name);

/// <summary>
/// LastReadAt is nullable, so a reader with no recorded read carries null.
/// </summary>
public sealed record DataSyncReaderView(
    string NodeId,
    string Name,
    DateTime? LastReadAt,
    string Mode,
    string State,
    bool UpToDate
);

public sealed record DataSyncInvitationView(
    string Code,
    DateTime ExpiresAt,
    IReadOnlyList<string> Addresses
);
