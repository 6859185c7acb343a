/*
 * Immutable records describing media library sources and preview resources.
 */
namespace Galtevel.Service.Models.View;

/// <summary>
/// 一个媒体库的身份：设备 Id、名称与库 epoch。
/// </summary>
public sealed record ResourceProfileSourceInfo(string DeviceId, string Name, string LibraryEpoch);

/// <summary>
/// Same identity fields as ResourceProfileSourceInfo, plus availability and an optional kind.
/// </summary>
public sealed record ResourceProfileSourceViewModel(
    string DeviceId,
    string Name,
    string LibraryEpoch,
    bool Available,
    string? Kind);

public sealed record ResourceProfilePreviewResource(int Id, string Path, string DisplayName);
