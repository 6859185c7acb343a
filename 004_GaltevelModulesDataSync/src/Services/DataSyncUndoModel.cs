/*
 * Holds an undo preview: a CanUndo flag, its items and a nullable problem.
 */
using System.Collections.Generic;

namespace Galtevel.Modules.DataSync.Services;

public sealed record DataSyncUndoPreview(
    bool CanUndo,
    IReadOnlyList<DataSyncUndoPreviewItem> Items,
    DataSyncProblem? Problem);

/// <summary>
/// Gives one kind and local key its undo action, with a nullable block reason and value count.
/// </summary>
public sealed record DataSyncUndoPreviewItem(
    string Kind,
    string LocalKey,
    string? Name,
    DataSyncUndoAction Action,
    DataSyncUndoBlock? Blocked,
    int? ValueCount,
    bool SettingsMayReferenceIt,
    bool RecreatedGetsNewId);
