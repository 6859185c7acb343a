/*
 * Decides whether refreshed post content may replace the previous version. Equivalence tries the
 * canonicalizers in turn and accepts the first one whose 64-hex canonical source fingerprints make
 * both whole-content fingerprints equal. The transition check instead compares reader evidence
 * slot by slot. It accepts only when unchanged slots match exactly and the slots that became
 * readable cover exactly the approved target ids.
 */
using System.Globalization;
using System.Text.Json;
using Galtevel.Modules.PostParser.Models.Domain;

namespace Galtevel.Modules.PostParser.Services;

public static class PostContentEvidenceEquivalence
{
    /// <summary>
    /// Each canonicalizer's policy id must be non-blank and at most 128 characters. The result is
    /// the content fingerprint with the source evidence fingerprint replaced by the first canonical
    /// value that passes. With no match, both outputs stay empty strings.
    /// </summary>
    public static bool TryCanonicalWholeFingerprint(PostContent content, IEnumerable<IPostContentEvidenceCanonicalizer> canonicalizers, out string policyId, out string fingerprint)
    {
        policyId = fingerprint = "";
        foreach (var c in canonicalizers)
            if (!string.IsNullOrWhiteSpace(c.PolicyId) && c.PolicyId.Length <= 128 && c.TryCanonicalSourceFingerprint(content, out var canonical) && Digest(canonical)) { policyId = c.PolicyId; fingerprint = PostContentReadinessPolicy.Fingerprint(content with { SourceEvidenceFingerprint = canonical }); return true; }
        return false;
    }

    public static bool TryProve(PostContent previous, PostContent fresh, IEnumerable<IPostContentEvidenceCanonicalizer> canonicalizers, out PostContentEvidenceEquivalenceProof? proof)
    {
        proof = null;
        foreach (var c in canonicalizers)
            if (!string.IsNullOrWhiteSpace(c.PolicyId) && c.PolicyId.Length <= 128 && c.TryCanonicalSourceFingerprint(previous, out var previousCanonical) && Digest(previousCanonical) && c.TryCanonicalSourceFingerprint(fresh, out var freshCanonical) && Digest(freshCanonical))
            {
                var p = PostContentReadinessPolicy.Fingerprint(previous with { SourceEvidenceFingerprint = previousCanonical });
                var f = PostContentReadinessPolicy.Fingerprint(fresh with { SourceEvidenceFingerprint = freshCanonical });
                // Before and after record the fingerprints of the unaltered contents, which may
                // differ, while the canonical fingerprint is the one they share. A canonicalizer
                // that canonicalizes both versions but gives unequal fingerprints does not end the
                // loop.
                if (p == f) { proof = new(c.PolicyId, PostContentReadinessPolicy.Fingerprint(previous), PostContentReadinessPolicy.Fingerprint(fresh), p, DateTime.UtcNow); return true; }
            }
        return false;
    }

    /// <summary>
    /// Requires exactly 64 characters, each a hex digit in either case, as Uri.IsHexDigit accepts.
    /// </summary>
    public static bool Digest(string? value) => value is { Length: 64 } && value.All(Uri.IsHexDigit);
}

public sealed record PostContentEvidenceEquivalenceProof(string PolicyId, string BeforeFingerprint, string AfterFingerprint, string CanonicalFingerprint, DateTime CreatedAt);

public static class PostContentEvidenceTransition
{
    public static bool TryValidateAuthorizedUnlock(
        PostContent previous, PostContent fresh, IReadOnlyCollection<string> approvedTargetIds,
        out PostContentUnlockTransition? transition)
    {
        transition = null;
        var old = previous.ReaderEvidence; var next = fresh.ReaderEvidence;
        // Both sides must pass Valid. There must be 1 to 256 non-blank approved ids, and version,
        // reader, source identity, outside-slot digest, hint, scope and slot count must all be
        // unchanged.
        if (!Valid(previous, old) || !Valid(fresh, next) || approvedTargetIds.Count is 0 or > 256
            || approvedTargetIds.Any(string.IsNullOrWhiteSpace) || old.Version != next.Version
            || old.ReaderId != next.ReaderId || old.SourceIdentity != next.SourceIdentity
            || old.OutsideSlotsDigest != next.OutsideSlotsDigest || previous.SourceHint != fresh.SourceHint
            || previous.Scope != fresh.Scope || old.Slots.Count != next.Slots.Count) return false;
        var approved = approvedTargetIds.ToHashSet(StringComparer.Ordinal);
        // Valid has already rejected duplicate block ids, so building this dictionary cannot fail
        // on duplicate keys.
        var fs = next.Slots.ToDictionary(s => s.BlockId, StringComparer.Ordinal);
        var unchanged = new List<string>(); var unlocked = new List<string>(); var revealed = new HashSet<string>(StringComparer.Ordinal);
        foreach (var p in old.Slots)
        {
            if (!fs.TryGetValue(p.BlockId, out var f) || p.OwnerId != f.OwnerId || p.Floor != f.Floor
                || p.CanonicalTargetId != f.CanonicalTargetId || p.MetadataDigest != f.MetadataDigest
                || p.CurrencyCode != f.CurrencyCode) return false;
            // A slot whose readability is unchanged must keep its content digest and price.
            // Otherwise only a locked slot turning readable is allowed. Its target must be
            // approved and its price must be non-null, non-negative and unchanged. For example,
            // locked at 5 and then readable at 5 counts as unlocked, while readable then locked
            // fails.
            if (p.IsReadable == f.IsReadable)
            {
                if (p.ContentDigest != f.ContentDigest || p.Price != f.Price) return false;
                unchanged.Add(p.BlockId);
            }
            else if (p.IsReadable || !f.IsReadable || !approved.Contains(p.CanonicalTargetId)
                || p.Price is not >= 0m || p.Price is not { } before || before != f.Price)
                return false;
            else { unlocked.Add(p.BlockId); revealed.Add(p.CanonicalTargetId); }
        }
        // Every approved target must be revealed, and every old slot pointing at an approved
        // target must have been locked and unlocked here. A target that some slot could already
        // read therefore fails.
        if (!revealed.SetEquals(approved) || old.Slots.Any(s => approved.Contains(s.CanonicalTargetId) && (s.IsReadable || !unlocked.Contains(s.BlockId)))) return false;
        // Revealed targets are sorted ordinally. The block id lists keep the old slot order.
        transition = new(unchanged, unlocked, revealed.Order(StringComparer.Ordinal).ToList()); return true;
    }
    /// <summary>
    /// Locks and slots must pair one-to-one by block id. Lock price is compared only for unreadable
    /// slots. Floors must be unsigned integers, and a lock floor of "007" matches a slot floor of
    /// "7" but not "07".
    /// </summary>
    private static bool Valid(PostContent content, PostContentReaderEvidence? e) => e is not null
        && e.Version == "post-content-slots-v1" && !string.IsNullOrWhiteSpace(e.ReaderId)
        && !string.IsNullOrWhiteSpace(e.SourceIdentity) && Digest(e.ContentFingerprint)
        && e.ContentFingerprint == content.SourceEvidenceFingerprint && Digest(e.OutsideSlotsDigest) && e.Slots is { Count: > 0, Count: <= 256 }
        && content.Locks.Count == e.Slots.Count && !e.Slots.Any(s => s is null || string.IsNullOrWhiteSpace(s.BlockId) || string.IsNullOrWhiteSpace(s.OwnerId)
            || string.IsNullOrWhiteSpace(s.CanonicalTargetId) || !int.TryParse(s.Floor, NumberStyles.None, CultureInfo.InvariantCulture, out var floor) || floor < 0
            || !Digest(s.MetadataDigest) || !Digest(s.ContentDigest))
        && e.Slots.Select(s => s.BlockId).Distinct(StringComparer.Ordinal).Count() == e.Slots.Count
        && !content.Locks.Any(l => l.BlockId is null)
        && content.Locks.Select(l => l.BlockId).Distinct(StringComparer.Ordinal).Count() == content.Locks.Count
        && e.Slots.All(s => content.Locks.FirstOrDefault(l => l.BlockId == s.BlockId) is { } l && l.IsBought == s.IsReadable
            && l.PurchaseTargetId == s.PurchaseTargetId && !(!s.IsReadable && l.Price != s.Price) && l.CurrencyCode == s.CurrencyCode
            && int.TryParse(l.Floor, NumberStyles.None, CultureInfo.InvariantCulture, out var n) && n.ToString(CultureInfo.InvariantCulture) == s.Floor);
    private static bool Digest(string? value) => value is { Length: 64 } && value.All(Uri.IsHexDigit);
}

public sealed record PostContentUnlockTransition(IReadOnlyList<string> UnchangedBlockIds, IReadOnlyList<string> UnlockedBlockIds, IReadOnlyList<string> UnlockedTargetIds);
