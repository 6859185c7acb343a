using System.Collections.Generic;
using Galtevel.Modules.DataSync.Abstractions.Models;
using Galtevel.Modules.DataSync.Models.Input;
using Galtevel.Modules.DataSync.Models.View;
using Galtevel.Modules.DataSync.Planning;

namespace Galtevel.Modules.DataSync.Services;

/// A per-item history entry with the outcome and the action taken.
public sealed record DataSyncHistoryItem(
    string ItemId,
    string Kind,
    string Name,
    DataSyncItemOutcome Outcome,
    DataSyncItemAction Action,
    string LocalKey,
    DataSyncPlanItemType Type);

/// <summary>
/// A history entry paired with its per-item rows. Record equality uses the list's own Equals, which
/// for List&lt;T&gt; or arrays compares references, not contents.
/// </summary>
public sealed record DataSyncHistoryDetail(
    DataSyncHistoryEntry Entry,
    IReadOnlyList<DataSyncHistoryItem> Items);

/// A typed reason a sync request could not run.
public sealed record DataSyncProblem(
    DataSyncProblemCode Code, string Detail);
