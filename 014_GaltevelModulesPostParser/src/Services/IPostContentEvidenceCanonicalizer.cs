using Galtevel.Modules.PostParser.Models.Domain;

namespace Galtevel.Modules.PostParser.Services;

/// <summary>A site-specific rule that reduces a captured post to a fingerprint of its source evidence.</summary>
public interface IPostContentEvidenceCanonicalizer
{
    string PolicyId { get; }
    bool TryCanonicalSourceFingerprint(PostContent content, out string fingerprint);
}

/// <summary>Extra analysis instructions of one source, appended to the basic prompt.</summary>
public interface IPostAnalysisPromptContributor
{
    string Source { get; }
    string Version { get; }
    string Instructions { get; }
}

/// <summary>A site rule on whether a locked block may be left unbought for the purpose the analysis gave it.</summary>
public interface IPostContentDecisionValidator
{
    string Source { get; }
    bool CanIgnore(PostContentLock block, PostContentBlockDecision decision);
}

/// <summary>A site rule that groups locked blocks by the purchase that unlocks them and quotes its price.</summary>
public interface ISharedContentPurchasePricing
{
    bool TryGetTargetKey(PostContent content, PostContentLock block, out string key);
    bool TryQuote(PostContent content, IReadOnlyList<PostContentLock> orderedBlocks, out decimal? price);
}
