/*
 * Keeps evidence that a post offers only part of a download (subtitles, patches, demos, partial
 * content, or no base game) when the download info's title is cleaned. PreserveTitleEvidence finds
 * qualifier phrases in the post title and uses SourceClause to widen each one to its bracketed or
 * punctuated clause. BoundedTitle then keeps the whole title if it fits a limit, else the joined
 * clauses, else a fixed notice.
 */
using System.Text.RegularExpressions;
using Galtevel.Modules.PostParser.Models.Domain;

namespace Galtevel.Modules.PostParser.Services;

/// <summary>
/// Preserves textual evidence of an unfetched part (subtitle, translation patch, demo,
/// trial, patch, partial content) when cleaning a title.
/// </summary>
internal static partial class PostDownloadScopePreservation
{
    [GeneratedRegex(@"(?:仅|只含|仅含|仅提供|仅分享|只有)?(?:字幕|汉化补丁|翻译补丁|补丁|差分|试玩版?|体验版|部分(?:内容|章节))|(?:不含|未含|没有)(?:游戏|音频)?本体|本体(?:不含|另下|自备|需另行获取)|(?<![\p{L}\p{N}])(?:lrc|srt|ass|ssa|vtt|subtitles?(?:[\s_-]+only)?|patch(?:[\s_-]+only)?|demo|trial|partial)(?![\p{L}\p{N}])", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, matchTimeoutMilliseconds: 100)]
    private static partial Regex Qualifiers();

    internal static PostDownloadInfo PreserveTitleEvidence(PostContent content, PostDownloadInfo info)
    {
        var original = content.Title?.Trim() ?? "";
        // Empty titles and titles over 4096 characters return the info unchanged.
        if (original.Length is 0 or > 4096) return info;

        var matches = Qualifiers().Matches(original).ToArray();
        if (matches.Length == 0) return info;
        // Several hits in one clause, such as "仅含字幕" and "srt" inside one bracket, yield the same
        // clause, so duplicates are dropped.
        var clauses = matches.Select(m => SourceClause(original, m.Index, m.Length))
            .Distinct(StringComparer.Ordinal)
            .ToArray();

        var compositeTitle = BoundedTitle(original, clauses, 512);
        var groups = info.Groups ?? [];
        // Group fields are rewritten only when there is exactly one main, preview or supplement
        // group and every resource belongs to it.
        if (groups.Count == 1 && groups[0].Kind is "main" or "preview" or "supplement" &&
            info.Resources.Count > 0 &&
            info.Resources.All(r => r.GroupId == groups[0].Id))
        {
            groups = [groups[0] with
            {
                Title = BoundedTitle(original, clauses, 160),
                Summary = BoundedTitle(original, clauses, 500),
                Evidence = new[] { BoundedTitle(original, clauses, 300) }.Concat(groups[0].Evidence)
                    .Distinct(StringComparer.Ordinal).Take(8).ToList()
            }];
        }
        return info with { Title = compositeTitle, Groups = groups };
    }

    private static string BoundedTitle(string original, string[] clauses, int limit)
    {
        if (original.Length <= limit) return original;
        var composite = string.Join(" ", clauses.Select(c => $"[{c}]"));
        // For example, clauses "字幕" and "demo" give "[字幕] [demo]".
        return composite.Length <= limit ? composite : "资源范围需核对（请查看原帖完整标题）";
    }

    private static string SourceClause(string original, int index, int length)
    {
        const string boundaries = "[]【】()（）|\r\n;；,，";
        var start = index;
        while (start > 0 && !boundaries.Contains(original[start - 1])) start--;
        var end = index + length;
        while (end < original.Length && !boundaries.Contains(original[end])) end++;
        return original[start..end].Trim();
    }
}
