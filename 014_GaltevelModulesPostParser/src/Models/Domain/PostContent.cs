namespace Galtevel.Modules.PostParser.Models.Domain;

/// <summary>
/// The captured content of a post: bodies, comments and the locked (paid) blocks, with the
/// readiness rulings that apply to exactly this content.
/// </summary>
public record PostContent
{
    public string? SourceHint { get; init; }
    public string? SourceUrl { get; init; }
    public string? Scope { get; init; }
    public string? Title { get; init; }
    public string MainHtml { get; init; } = "";
    /// <summary>True when the HTML fields come from a trusted page capture rather than pasted text.</summary>
    public bool HtmlEncodingTrusted { get; init; }
    public List<PostComment> Comments { get; init; } = new();
    public List<string> CommentHtmlList { get; init; } = new();
    public List<PostContentLock> Locks { get; init; } = new();
    public decimal? Balance { get; init; }
    public string? SourceEvidenceFingerprint { get; init; }
    public PostContentReaderEvidence? ReaderEvidence { get; init; }
    public PostContentReadinessAssessment? Readiness { get; init; }
}

public record PostComment
{
    public string? Id { get; init; }
    public string Floor { get; init; } = "";
    public string? Author { get; init; }
    public string? PostedAt { get; init; }
    public string Html { get; init; } = "";
}

/// <summary>A block of the post that is hidden until bought.</summary>
public record PostContentLock
{
    public string? Id { get; init; }
    public string Url { get; init; } = "";
    public decimal? Price { get; init; }
    public bool IsBought { get; init; }
    public string? BlockId { get; init; }
    public string? Floor { get; init; }
    public string? PurchaseTargetId { get; init; }
    public string? ContextText { get; init; }
    public string? PriceText { get; init; }
    public string? CurrencyCode { get; init; }
    public string? CurrencyName { get; init; }
}
