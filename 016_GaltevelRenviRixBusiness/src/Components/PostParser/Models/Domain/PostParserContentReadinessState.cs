/*
 * Keeps durable readiness decisions for parsed post content and projects them back onto later
 * parses. Read restores the state from JSON, while Active, MatchesFingerprint and RebindAssessment
 * decide whether a stored manual confirmation or analysis assessment still fits the current
 * content fingerprint, following recorded equivalence proofs. RecordEquivalent adds proofs, Apply
 * builds the assessment passed to PostContentReadinessPolicy.Apply, and WithProjection snapshots
 * the outcome. The records are immutable, so each change returns a copy made with `with`.
 */
using System.Text.Json;
using Galtevel.Modules.PostParser.Models.Domain;
using Galtevel.Modules.PostParser.Services;
using Galtevel.Modules.Workflow.Abstractions.Components;

namespace Galtevel.RenviRix.Business.Components.PostParser.Models.Domain;

/// Complete durable policy decisions together with the exact fingerprint used to project them back onto future parses.
public sealed record PostParserContentReadinessState
{
    public List<PostParserContentReadinessEvent> History { get; init; } = [];
    public List<PostParserContentReviewReceipt> Reviews { get; init; } = [];
    public List<PostContentEvidenceEquivalenceProof> EvidenceEquivalences { get; init; } = [];
    public PostParserReadinessProjection? Projection { get; init; }
    public bool ParsedResultMayBeStale { get; init; }
    /// <summary>
    /// Version is the highest event version, not the event count, and is 0 for an empty history.
    /// </summary>
    public int Version => History.Count == 0 ? 0 : History.Max(e => e.Version);

    public static PostParserContentReadinessState Read(string json)
    {
        try
        {
            var state = string.IsNullOrWhiteSpace(json)
                ? new PostParserContentReadinessState()
                : JsonSerializer.Deserialize<PostParserContentReadinessState>(json, WorkflowJson.Options) ?? new();
            // A null history, an event without block ids, or null reviews discards the whole
            // state. Bad equivalence proofs only clear the proof list: one failing proof, or more
            // than 1000 proofs, drops every proof but keeps history and reviews.
            return state.History == null || state.History.Any(e => e == null || e.BlockIds == null)
                ? new()
                : state.Reviews == null
                    ? new()
                    : state.EvidenceEquivalences == null || state.EvidenceEquivalences.Count > 1000 ||
                      state.EvidenceEquivalences.Any(p => p == null || string.IsNullOrWhiteSpace(p.PolicyId) ||
                          p.PolicyId.Length > 128 ||
                          !PostContentEvidenceEquivalence.Digest(p.BeforeFingerprint) ||
                          !PostContentEvidenceEquivalence.Digest(p.AfterFingerprint) ||
                          !PostContentEvidenceEquivalence.Digest(p.CanonicalFingerprint))
                        ? state with { EvidenceEquivalences = [] }
                        : state;
        }
        catch (JsonException)
        {
            // Malformed JSON yields an empty state instead of throwing.
            return new();
        }
    }

    public PostParserContentReadinessEvent? Active(PostContent content)
    {
        var fingerprint = PostContentReadinessPolicy.Fingerprint(content);
        var latest = History.LastOrDefault();
        // Only the last event counts, so a later event that is not a confirm hides any earlier
        // confirmation.
        return latest is { Action: "confirm" } && MatchesFingerprint(latest.ContentFingerprint, fingerprint)
            ? latest
            : null;
    }

    public bool MatchesFingerprint(string? original, string? current)
    {
        if (!PostContentEvidenceEquivalence.Digest(original) || !PostContentEvidenceEquivalence.Digest(current)) return false;
        // This computes the fingerprints reachable from original through before-to-after proofs,
        // in one direction only. With proofs ordered B→C then A→B and original A, pass 0 adds only
        // B and pass 1 adds C. A pass that adds nothing stops the loop, and one pass per proof is
        // enough to reach every link.
        var matched = new HashSet<string>(StringComparer.Ordinal) { original! };
        if (matched.Contains(current!)) return true;
        for (var pass = 0; pass < EvidenceEquivalences.Count; pass++)
        {
            var added = false;
            foreach (var proof in EvidenceEquivalences)
                if (matched.Contains(proof.BeforeFingerprint)) added |= matched.Add(proof.AfterFingerprint);
            if (matched.Contains(current!)) return true;
            if (!added) break;
        }
        return false;
    }

    public PostContentReadinessAssessment? RebindAssessment(PostContent content, PostContentReadinessAssessment? proof)
        => proof != null && MatchesFingerprint(proof.Fingerprint, PostContentReadinessPolicy.Fingerprint(content))
            ? proof with { Fingerprint = PostContentReadinessPolicy.Fingerprint(content) }
            : null;

    public PostParserContentReadinessState RecordEquivalent(PostContent previous, PostContent fresh,
        IEnumerable<IPostContentEvidenceCanonicalizer>? canonicalizers, out bool equivalent)
    {
        // Identical fingerprints need no proof and leave the state unchanged.
        equivalent = PostContentReadinessPolicy.Fingerprint(previous) == PostContentReadinessPolicy.Fingerprint(fresh);
        if (equivalent) return this;
        equivalent = PostContentEvidenceEquivalence.TryProve(previous, fresh, canonicalizers, out var proof);
        // A proof that is already stored still reports equivalent as true, but it is not added
        // again.
        if (!equivalent || EvidenceEquivalences.Any(p =>
            p.BeforeFingerprint == proof.BeforeFingerprint && p.AfterFingerprint == proof.AfterFingerprint))
            return this;
        // At 1000 proofs the new proof is refused and reported as not equivalent, which keeps the
        // list within the limit Read enforces.
        if (EvidenceEquivalences.Count >= 1000)
        {
            equivalent = false;
            return this;
        }
        return this with { EvidenceEquivalences = [.. EvidenceEquivalences, proof] };
    }

    public PostContent Apply(PostContent content)
    {
        var active = Active(content);
        // A manual confirmation wins and marks each confirmed block optional with the event's
        // reason. Without one, only an assessment whose basis is analysis is rebound, and any
        // other basis becomes null.
        var assessment = active == null ? (content.Readiness?.Basis == "analysis" ? RebindAssessment(content, content.Readiness) : null) : new()
        {
            Basis = "manual", PolicyVersion = "content-readiness-v1", Fingerprint = PostContentReadinessPolicy.Fingerprint(content),
            Decisions = active.BlockIds.Select(id => new PostContentBlockDecision { BlockId = id, Relevance = "optional", Reason = active.Reason }).ToList()
        };
        return PostContentReadinessPolicy.Apply(content, assessment);
    }

    public PostParserContentReadinessState WithProjection(PostContent content) => this with
    {
        Projection = content.Readiness == null ? null : new()
        {
            Fingerprint = content.Readiness.Fingerprint,
            BlockingBlockIds = PostContentReadinessPolicy.BlockingLocks(content).Select(l => l.BlockId ?? "").ToList()
        }
    };

    public static bool HasStableBlockIds(PostContent content)
    {
        // Bought locks are ignored. The check needs 1 to 256 unbought locks, each with a nonblank
        // block id that is unique under ordinal comparison.
        var locks = content.Locks.Where(l => !l.IsBought).ToList();
        var count = locks.Count;
        return count > 0 && count <= 256 && locks.All(l => !string.IsNullOrWhiteSpace(l.BlockId)) &&
               locks.Select(l => l.BlockId!).Distinct(StringComparer.Ordinal).Count() == locks.Count;
    }
}

public sealed record PostParserReadinessProjection
{
    public string Fingerprint { get; init; } = "";
    public List<string> BlockingBlockIds { get; init; } = [];
}

public sealed record PostParserContentReviewScope
{
    public string? Keyword { get; init; }
    public string? Status { get; init; }
    public string? ReasonCode { get; init; }
    public List<int>? TaskIds { get; init; }
}
