/*
 * Init-only record for one download group, listed in PostDownloadInfo.Groups; every property
 * except Summary starts non-null.
 */
namespace Galtevel.Modules.PostParser.Models.Domain;

public record PostDownloadGroup
{
    public string Id { get; init; } = "";
    public string Title { get; init; } = "";
    /// <summary>
    /// Defaults to "unknown" rather than an empty string when no kind is set.
    /// </summary>
    public string Kind { get; init; } = "unknown";
    public string? Summary { get; init; }
    public List<string> Evidence { get; init; } = new();
}
