namespace Galtevel.Modules.PostParser.Models.Domain;

/// <summary>
/// Structured description of a post: title, file groups, downloadable links and
/// availability.
/// </summary>
public record PostDownloadInfo
{
    /// <summary>
    /// Schema version of this structure; new instances are version 3.
    /// </summary>
    public int SchemaVersion { get; init; } = 3;

    /// <summary>
    /// Defaults to true, so an instance built without setting it reads as complete.
    /// </summary>
    public bool IsComplete { get; init; } = true;
    public List<string> Warnings { get; init; } = new();

    /// <summary>
    /// Availability classification for the post itself.
    /// </summary>
    public PostAvailabilityAssessment Availability { get; init; }

    /// <summary>
    /// Readiness assessment of the post body content.
    /// </summary>
    public PostContentReadinessAssessment ContentReadiness { get; init; }

    public string? Title { get; init; }
    /// <summary>
    /// Collections start empty, not null; record equality compares these lists by reference, and a
    /// with-copy shares them.
    /// </summary>
    public List<PostDownloadGroup> Groups { get; init; } = new();
    public List<PostDownloadResource> Resources { get; init; } = new();
    public List<PostCoverCandidate> CoverCandidates { get; init; } = new();
}
