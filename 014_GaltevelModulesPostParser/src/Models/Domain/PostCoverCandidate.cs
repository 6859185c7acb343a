namespace Galtevel.Modules.PostParser.Models.Domain;

/// <summary>
/// A single cover-image candidate, with its kind and the evidence for it.
/// </summary>
public sealed record PostCoverCandidate
{
    /// <summary>
    /// Empty string when no URL was given; it is never null.
    /// </summary>
    public string Url { get; init; } = "";

    /// <summary>
    /// poster | art_cg | card | event_cg | preview | unknown.
    /// Defaults to "preview" when the field is omitted.
    /// </summary>
    public string Kind { get; init; } = "preview";

    /// <summary>
    /// Starts empty, never null, so callers can enumerate it without a null check.
    /// </summary>
    public List<string> Evidence { get; init; } = [];
}
