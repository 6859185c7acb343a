/*
 * Decides which unbought paid locks in a post still block readiness, using a stored assessment
 * tied to a SHA-256 fingerprint of the content and to the policy version. FromAnalysis builds an
 * assessment from proposed per-block decisions, putting a placeholder in place of any it cannot
 * validate. Apply attaches an assessment only while IsCurrent holds, and BlockingLocks then drops
 * locks whose single matching decision may be ignored. Reconcile carries an assessment from an
 * earlier parse over to a fresh one.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Galtevel.Modules.PostParser.Models.Domain;

namespace Galtevel.Modules.PostParser.Services;

public static class PostContentReadinessPolicy
{
	/// <summary>
	/// IsCurrent compares this value, so changing it makes every stored assessment stale.
	/// </summary>
	public const string Version = "content-readiness-v1";

	public static string Fingerprint(PostContent content)
	{
		// When SourceEvidenceFingerprint is set, MainHtml and comments are left out and that
		// fingerprint stands for them. Otherwise comments come from Comments, or from
		// CommentHtmlList with the index as floor when Comments is empty. Title and lock context
		// are normalized first, so whitespace-only edits leave the hash unchanged.
		var payload = JsonSerializer.Serialize(new
		{
			content.SourceHint,
			content.SourceUrl,
			content.Scope,
			Title = Normalize(content.Title),
			SourceEvidenceFingerprint = content.SourceEvidenceFingerprint,
			MainHtml = content.SourceEvidenceFingerprint == null ? content.MainHtml : null,
			Comments = content.SourceEvidenceFingerprint != null ? null : content.Comments.Count > 0
				? content.Comments.Select(c => new { c.Id, c.Floor, Html = c.Html })
				: content.CommentHtmlList.Select((c, i) => new { Id = (string?)null, Floor = i.ToString(), Html = c }),
			Locks = content.Locks.Select(l => new { l.BlockId, l.Floor, l.Price, l.IsBought, l.CurrencyCode, Context = Normalize(l.ContextText ?? ""), Target = l.PurchaseTargetId ?? l.Url })
		});
		return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(payload)));
	}

	public static bool IsCurrent(PostContent content, PostContentReadinessAssessment? assessment)
	{
		var current = assessment is not null && assessment.PolicyVersion == Version &&
			assessment.Fingerprint == Fingerprint(content) && assessment.Basis is "analysis" or "manual";
		// A null Decisions list, or one longer than 256, makes the assessment stale.
		return current && assessment!.Decisions is { Count: <= 256 };
	}

	public static PostContent Apply(PostContent content, PostContentReadinessAssessment? assessment) =>
		content with { Readiness = IsCurrent(content, assessment) ? assessment : null };

	public static IReadOnlyList<PostContentLock> BlockingLocks(PostContent content)
	{
		var locks = content.Locks.Where(l => !l.IsBought).ToList();
		var assessment = content.Readiness;
		if (!IsCurrent(content, assessment)) return locks;
		// Counts locks per BlockId; a lock with an empty id or a shared id is never released, e.g.
		// two locks both with id "a" both stay blocking.
		var identities = locks.GroupBy(l => l.BlockId ?? "").ToDictionary(g => g.Key, g => g.Count());
		// A lock is released only when exactly one decision carries its id and CanIgnore accepts
		// it.
		return locks.Where(locked =>
			string.IsNullOrEmpty(locked.BlockId) || identities[locked.BlockId] != 1 ||
			!(assessment.Decisions.Where(d => d.BlockId == locked.BlockId).ToList() is [var decision] &&
			  CanIgnore(locked, decision, assessment.Basis))).ToList();
	}

	public static bool HasBlockingLocks(PostContent content) => BlockingLocks(content).Count > 0;

	private static bool CanIgnore(PostContentLock locked, PostContentBlockDecision decision, string basis)
	{
		if (decision.Relevance != "optional") return false;
		// A manual basis accepts any optional decision without checking its purpose or evidence.
		if (basis == "manual") return true;
		if (decision.Purpose is not ("purchaseProof" or "donation" or "unrelated" or "supplement")) return false;
		var context = Normalize(locked.ContextText ?? "");
		// Requires 1 to 8 evidence strings, each non-blank, at most 500 chars and found in the
		// context after both are normalized; e.g. context "pay  to\nsupport" becomes "pay to
		// support", which contains evidence "to support".
		return context.Length > 0 && decision.Evidence is { Count: > 0 and <= 8 } &&
			decision.Evidence.All(e => !string.IsNullOrWhiteSpace(e) && e.Length <= 500 &&
				context.Contains(Normalize(e), StringComparison.Ordinal));
	}

	public static PostContentReadinessAssessment FromAnalysis(PostContent content, IEnumerable<PostContentBlockDecision>? proposed)
	{
		// At most 257 proposals are read, so any later ones never match a lock.
		var proposedList = (proposed ?? Array.Empty<PostContentBlockDecision>()).Take(257).ToList();
		var decisions = new List<PostContentBlockDecision>();
		foreach (var locked in content.Locks.Where(l => !l.IsBought && !string.IsNullOrWhiteSpace(l.BlockId)))
		{
			var matches = proposedList.Where(d => d != null && d.BlockId == locked.BlockId).ToList();
			var decision = matches.Count == 1 ? matches[0] : null;
			// A zero or ambiguous match, an out-of-range field, or an optional claim that fails
			// the evidence check is replaced by a placeholder decision carrying only the block id
			// and a reason.
			if (decision == null || decision.Relevance is not ("required" or "optional" or "unknown") ||
				!Purposes.Contains(decision.Purpose) || decision.Evidence == null || decision.Evidence.Count > 8 ||
				decision.Evidence.Any(e => e == null || e.Length > 500) || decision.Reason?.Length > 1000 ||
				(decision.Relevance == "optional" && !CanIgnore(locked, decision, "analysis")))
				decision = new PostContentBlockDecision { BlockId = locked.BlockId, Reason = "No supported evidence resolves this restricted block." };
			decisions.Add(decision);
		}
		return new PostContentReadinessAssessment
		{
			Fingerprint = Fingerprint(content), PolicyVersion = Version, Basis = "analysis", Decisions = decisions
		};
	}

	public static PostContent Reconcile(
		PostContent fresh,
		PostContent previous,
		IEnumerable<IPostContentEvidenceCanonicalizer>? canonicalizers = null)
	{
		if (IsCurrent(fresh, previous.Readiness)) return Apply(fresh, previous.Readiness);
		// Otherwise reuse needs the old assessment to be current for the old content and a
		// successful equivalence proof; the fingerprint is then re-stamped for the fresh content.
		if (canonicalizers != null && IsCurrent(previous, previous.Readiness) &&
			PostContentEvidenceEquivalence.TryProve(previous, fresh, canonicalizers, out _))
			return Apply(fresh, previous.Readiness with { Fingerprint = Fingerprint(fresh) });
		return fresh with { Readiness = null };
	}

	/// <summary>
	/// Collapses every whitespace run to a single space and trims both ends.
	/// </summary>
	public static string Normalize(string text) => System.Text.RegularExpressions.Regex.Replace(text, @"\s+", " ").Trim();

	private static readonly HashSet<string> Purposes = new()
	{
		"purchaseProof", "donation", "unrelated", "supplement", "downloadCredentials", "processingInstructions", "unknown"
	};
}
