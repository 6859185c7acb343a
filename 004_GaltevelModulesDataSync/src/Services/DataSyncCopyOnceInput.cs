/*
 * Bundles the peer node, address, code and kinds for one copy.
 */
using System.Collections.Generic;

namespace Galtevel.Modules.DataSync.Services;

public sealed record DataSyncCopyOnceInput(
    string PeerNodeId,
    string Address,
    string Code,
    IReadOnlyList<string> Kinds);
