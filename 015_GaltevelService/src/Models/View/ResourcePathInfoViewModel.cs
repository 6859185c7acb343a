namespace Galtevel.Service.Models.View;

/// <summary>
/// 资源路径信息 ViewModel，用于路径匹配服务
/// </summary>
public record ResourcePathInfoViewModel(
    int Id,
    string Path,
    string FileName);
