using System.ComponentModel.DataAnnotations;
using Newtonsoft.Json;

namespace Galtevel.Modules.Player.Abstractions.Models.Domain;

/// <summary>
/// 外部播放器本地播放方式优先级模型。
/// 数组顺序即优先级，index 越小优先级越高。
/// </summary>
[JsonObject(MissingMemberHandling = MissingMemberHandling.Error)]
[System.Text.Json.Serialization.JsonUnmappedMemberHandling(System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow)]
public sealed record DevicePlaybackPriorityInputModel
{
    /// <summary>
    /// 方式列表
    /// </summary>
    [JsonProperty(Required = Required.Always)]
    [System.Text.Json.Serialization.JsonRequired]
    public required string[] MethodPriority { get; init; }
}
