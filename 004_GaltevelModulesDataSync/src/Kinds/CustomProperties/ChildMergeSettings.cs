using Galtevel.Modules.DataSync.Abstractions;
using Galtevel.Modules.DataSync.Merging;

namespace Galtevel.Modules.DataSync.Kinds.CustomProperties;

/// <summary>
/// 合并引擎所需的 per-Group 设置（已合并了 Group 默认与 Kind 标准默认）。
/// </summary>
internal sealed record ChildMergeSettings(
    ChildListKind Kind,
    bool IgnoreCase,
    ChildMergeRules Rules,
    DataSyncLinkMode LinkMode,
    bool LocalLastEditorIsSelf,
    DataSyncMergeSide AppearanceWinner,
    IReadOnlyDictionary<string, string>? ChildMap,
    DataSyncOverlay Overlay,
    DataSyncChildDeletionMode Deletions,
    DataSyncAutoApplyPolicy Policy);
