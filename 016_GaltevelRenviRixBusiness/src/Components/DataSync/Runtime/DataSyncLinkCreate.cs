/*
 * Immutable record that bundles the inputs for creating a data sync link to a peer node.
 */
using System.Collections.Generic;
using Galtevel.Modules.DataSync;

namespace Galtevel.RenviRix.Business.Components.DataSync.Runtime;

/// <summary>
/// Record equality compares Kinds with the list's own Equals, not element by element.
/// </summary>
public sealed record DataSyncLinkCreate(
    string PeerNodeId,
    string Address,
    string Code,
    DataSyncLinkMode Mode,
    IReadOnlyList<string> Kinds,
    bool CopyOnce = false);
