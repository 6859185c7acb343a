using Galtevel.Abstractions.Models.Domain.Constants;

namespace Galtevel.Abstractions.Models.Domain;

/// <summary>The matching configuration of a resource mark, kept as JSON on the mark.</summary>
public class ResourceMarkConfig
{
    public PathMatchMode MatchMode { get; set; }
    public int? Layer { get; set; }
    public string? Regex { get; set; }
    public PathMarkApplyScope ApplyScope { get; set; }
    public PathFilterFsType? FsTypeFilter { get; set; }
    public List<string>? Extensions { get; set; }
    public List<int>? ExtensionGroupIds { get; set; }
    public bool IsResourceBoundary { get; set; }
}

/// <summary>A named set of file extensions marks can refer to.</summary>
public record ExtensionGroup
{
    public int Id { get; set; }
    public List<string>? Extensions { get; set; }
}
