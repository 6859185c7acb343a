namespace Galtevel.Modules.PostParser.Models.Domain;

/// <summary>
/// Which proposed URLs were judged to be cover images, plus the 0-based
/// indices of resource groups that were excluded from the media output.
/// </summary>
public sealed record PostDownloadMediaView
{
    public List<PostCoverCandidate> CoverCandidates { get; init; } = [];
    /// <summary>
    /// Values are 0-based resource group indices; an empty list means nothing was excluded.
    /// </summary>
    public List<int> ExcludedResourceIndices { get; init; } = [];
}
