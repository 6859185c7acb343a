/*
 * Produces a canonical fingerprint for stored SoulPlus first-page content, but only when
 * re-parsing the stored HTML reproduces the persisted locks exactly. Structural checks reject
 * incomplete or inconsistent content first. The comments are then rebuilt as SoulPlusPostComment
 * values and passed with the main HTML to the SoulPlus parser. Each parsed lock is compared field
 * by field with the persisted lock at the same index, and any mismatch gives false.
 */
using System;
using System.Linq;
using Galtevel.Modules.PostParser.Services;
using Galtevel.Modules.ThirdParty.ThirdParties.SoulPlus;
using Galtevel.Modules.ThirdParty.ThirdParties.SoulPlus.Models;

namespace Galtevel.RenviRix.Business.Components.PostParser.Fetchers;

public sealed class SoulPlusPostEvidenceCanonicalizer : IPostContentEvidenceCanonicalizer
{
    public string PolicyId => "soulplus-evidence-v2";

    public bool TryCanonicalSourceFingerprint(Galtevel.Modules.PostParser.Models.Domain.PostContent content,
        out string fingerprint)
    {
        // Set before any check, so every false return leaves an empty fingerprint.
        fingerprint = "";
        // CommentHtmlList may be empty; when it has entries, it must equal the comments' HTML in
        // order, compared ordinally. More than 256 locks is rejected outright.
        if (content.SourceHint != nameof(Models.Domain.Constants.PostParserSource.SoulPlus) ||
            content.SourceUrl == null || content.Scope != "firstPage" || content.MainHtml == null ||
            content.Comments == null || content.CommentHtmlList == null || content.Locks == null ||
            content.Comments.Any(c => c == null || c.Html == null) ||
            content.Locks.Any(l => l == null) || content.Locks.Count > 256 ||
            (content.CommentHtmlList.Count > 0 &&
             !content.CommentHtmlList.SequenceEqual(content.Comments.Select(c => c.Html), StringComparer.Ordinal)))
        {
            return false;
        }

        var comments = content.Comments.Select(c => new SoulPlusPostComment
        {
            Id = c.Id, Floor = c.Floor, Author = c.Author, PostedAt = c.PostedAt, Html = c.Html!,
        }).ToList();
        // The parser returns its own lock list; a different count means the stored locks do not
        // come from this snapshot.
        if (!SoulPlusPostParser.TryCanonicalSnapshotFingerprint(
            content.SourceUrl, content.Title, content.MainHtml, comments,
            content.SourceEvidenceFingerprint, out var canonical, out var locks) ||
            locks.Count != content.Locks.Count)
        {
            return false;
        }

        // Locks are paired by index, so the same locks in another order fail.
        for (var index = 0; index < locks.Count; index++)
        {
            var parsed = locks[index];
            var persisted = content.Locks[index];
            // Currency is checked only on the persisted lock, which must be SP.
            if (parsed.Url != persisted.Url ||
                parsed.Price != persisted.Price || parsed.IsBought != persisted.IsBought ||
                parsed.BlockId != persisted.BlockId || parsed.Floor != persisted.Floor ||
                parsed.PurchaseTargetId != persisted.PurchaseTargetId ||
                parsed.ContextText != persisted.ContextText ||
                persisted.CurrencyCode != "SP")
            {
                return false;
            }
        }

        fingerprint = canonical;
        return true;
    }
}
