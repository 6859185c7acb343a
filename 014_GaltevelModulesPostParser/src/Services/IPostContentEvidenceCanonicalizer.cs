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
