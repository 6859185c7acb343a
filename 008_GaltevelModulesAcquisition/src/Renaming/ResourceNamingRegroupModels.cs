/*
 * Immutable records for regrouping naming-plan items: the input that names groups and target
 * assignments, the resulting members with relative paths, and a preview.
 */
namespace Galtevel.Modules.Acquisition.Renaming;

/// <summary>
/// Assignments defaults to null, so a caller may pass only the root path, plan id and group ids.
/// </summary>
public sealed record ResourceNamingRegroupInput(
    string RootPath,
    string PlanId,
    IReadOnlyList<string> GroupIds,
    IReadOnlyList<ResourceNamingAssignment>? Assignments = null);

public sealed record ResourceNamingAssignment(string Source, string TargetName);

public sealed record ResourceNamingMember(string Source, string GroupId, string RelativePath);

public sealed record ResourceNamingRegroupResult(
    IReadOnlyList<ResourceNamingMember> Members,
    ResourceNamingPreview Preview);
