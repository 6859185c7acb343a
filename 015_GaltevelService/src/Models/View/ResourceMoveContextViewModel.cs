namespace Galtevel.Service.Models.View;

/// <summary>
/// 扫描该资源时所在节点/库的身份，用于检测跨节点/跨库移动。
/// 字段为空表示扫描源未提供该信息。
/// </summary>
public sealed record ResourceMoveContextViewModel(
    string? NodeId,
    string? LibraryEpoch);
