namespace Galtevel.Modules.PostParser.Models.Domain;

/// <summary>
/// Classification of a resource block. Empty BlockId / Purpose="unknown" means
/// there was nothing verifiable to say about the block.
/// </summary>
public sealed record PostContentBlockDecision
{
    /// <summary>
    /// Defaults to an empty string, never null, so a decision built without an id reads as the
    /// "nothing verifiable" case described above.
    /// </summary>
    public string BlockId { get; init; } = "";
    /// <summary>mandatory | optional | unknown</summary>
    public string Relevance { get; init; } = "unknown";
    /// <summary>current_post | other_post | guide | unknown</summary>
    public string Purpose { get; init; } = "unknown";

    /// <summary>
    /// Starts empty rather than null; an empty list means no supporting evidence was recorded.
    /// </summary>
    public List<string> Evidence { get; init; } = [];
    public string? Reason { get; init; }
}
