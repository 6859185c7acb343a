namespace Galtevel.Modules.PostParser.Models.Domain;

public record PostDownloadResource
{
    /// <summary>
    /// Defaults to empty rather than null; Code and Password stay null when not set.
    /// </summary>
    public string Link { get; init; } = "";
    public string? GroupId { get; init; }
    public string? Code { get; init; }
    public string? Password { get; init; }

    /// <summary>
    /// Extraction plan for this resource, if any.
    /// </summary>
    public PostExtractionPlan? Extraction { get; init; }

    /// <summary>
    /// Health / availability assessment for the resource's source link.
    /// </summary>
    public PostLinkHealth? LinkHealth { get; init; }
}
