namespace Galtevel.Modules.ThirdParty.ThirdParties.SoulPlus.Models;

/// <summary>The first page of a forum thread: its title, the main post, the replies and the locked blocks.</summary>
public record SoulPlusPost
{
    public string? Title { get; init; }
    public string MainHtml { get; init; } = "";
    public List<SoulPlusPostComment> Comments { get; init; } = [];
    public List<SoulPlusLockedBlock> Locks { get; init; } = [];
    public decimal? Balance { get; init; }
    public string EvidenceFingerprint { get; init; } = "";
}

public record SoulPlusPostComment
{
    public string? Id { get; init; }
    public string Floor { get; init; } = "";
    public string? Author { get; init; }
    public string? PostedAt { get; init; }
    public string Html { get; init; } = "";
}

/// <summary>A block hidden until bought, with the link that buys it.</summary>
public record SoulPlusLockedBlock
{
    public string Url { get; init; } = "";
    public decimal? Price { get; init; }
    public bool IsBought { get; init; }
    public string? BlockId { get; init; }
    public string? Floor { get; init; }
    public string? PurchaseTargetId { get; init; }
    public string? ContextText { get; init; }
}
