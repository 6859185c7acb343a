/*
 * Decides which downloaded resources of a post appear in it only as inline images, and which cover
 * or preview URLs the post supports. Analyze reduces the main and comment HTML to image URLs, link
 * targets and plain text, then tests every resource and cover candidate against them. AnalyzeSaved
 * wraps Analyze with a process-wide cache keyed by a hash of both inputs. SeparateNewResult
 * applies a fresh analysis by dropping excluded resources and unused groups. The cache fields are
 * only touched under CacheGate.
 */
using Galtevel.Modules.PostParser.Models.Domain;
using Galtevel.Modules.PostParser.Services;
using CsQuery;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace Galtevel.Modules.PostParser.Services;

public static class PostDownloadMedia
{
    private static readonly object CacheGate = new();
    /// <summary>
    /// Each entry holds its estimated size. CacheOrder keeps insertion order for oldest-first
    /// eviction, and _cacheSize sums the stored sizes.
    /// </summary>
    private static readonly Dictionary<string, (PostDownloadMediaView View, int Size)> Cache = new();
    private static readonly Queue<string> CacheOrder = new();
    private static int _cacheSize;

    public static PostDownloadMediaView AnalyzeSaved(PostContent content, PostDownloadInfo info)
    {
        // Schema version 4 or later, no resources, or null content skip analysis: covers are only
        // filtered, and no exclusions are set here.
        if (info.SchemaVersion >= 4 || info.Resources.Count == 0 || content == null)
        {
            return new PostDownloadMediaView { CoverCandidates = NormalizeCovers(info.CoverCandidates) };
        }

        using var hash = System.Security.Cryptography.IncrementalHash.CreateHash(System.Security.Cryptography.HashAlgorithmName.SHA256);
        void Append(string value)
        {
            var bytes = System.Text.Encoding.UTF8.GetBytes(value);
            // Each string is prefixed with its UTF-8 byte length, so "ab"+"c" and "a"+"bc" hash
            // differently.
            hash.AppendData(BitConverter.GetBytes(bytes.Length));
            hash.AppendData(bytes);
        }
        Append(JsonSerializer.Serialize(content));
        Append(JsonSerializer.Serialize(info));
        var key = Convert.ToHexString(hash.GetHashAndReset());
        lock (CacheGate)
        {
            // Hits return a copy so callers cannot change the stored lists.
            if (Cache.TryGetValue(key, out var cached)) return Copy(cached.View);
        }

        var view = Analyze(content, info);
        // The estimate is two per serialized character plus 2048, so 1000 characters give 4048.
        // Views above 262144 are never cached.
        var size = JsonSerializer.Serialize(view).Length * 2 + 2048;
        if (size <= 262144)
        {
            lock (CacheGate)
            {
                // Another thread may have stored this key since the first lookup, so it is checked
                // again.
                if (!Cache.ContainsKey(key))
                {
                    // Oldest entries are evicted until one more entry fits within 2048 entries and
                    // 33554432 in total estimated size.
                    while (Cache.Count >= 2048 || _cacheSize + size > 33554432)
                    {
                        var oldest = CacheOrder.Dequeue();
                        _cacheSize -= Cache[oldest].Size;
                        Cache.Remove(oldest);
                    }
                    // A copy is cached so later changes to the returned view do not reach the
                    // cache.
                    Cache[key] = (Copy(view), size);
                    CacheOrder.Enqueue(key);
                    _cacheSize += size;
                }
            }
        }
        return view;
    }

    /// <summary>
    /// Both lists and each Evidence list are copied. Other candidate members come over through the
    /// shallow copy of the with expression.
    /// </summary>
    private static PostDownloadMediaView Copy(PostDownloadMediaView view) => new()
    {
        ExcludedResourceIndices = view.ExcludedResourceIndices.ToList(),
        CoverCandidates = view.CoverCandidates.Select(c => c with { Evidence = c.Evidence.ToList() }).ToList()
    };

    /// <summary>
    /// Keeps valid cover or preview candidates, the first per exact URL and at most 128. Their
    /// evidence is trimmed without any body check.
    /// </summary>
    private static List<PostCoverCandidate> NormalizeCovers(IEnumerable<PostCoverCandidate>? covers) => (covers ?? [])
        .Where(c => c != null && SafeUrl(c.Url) && c.Kind is "cover" or "preview")
        .DistinctBy(c => c.Url, StringComparer.Ordinal)
        .Take(128)
        .Select(c => c with { Evidence = Evidence(c.Evidence, "", false) })
        .ToList();

    public static PostDownloadMediaView Analyze(PostContent content, PostDownloadInfo info)
    {
        var fromHtml = new HashSet<string>(StringComparer.Ordinal);
        var fromText = new HashSet<string>(StringComparer.Ordinal);
        var texts = new List<string>();
        // The main HTML comes first, then the Html of structured comments if any exist, otherwise
        // the raw comment list.
        foreach (var html in content == null ? Array.Empty<string>() : new[] { content.MainHtml }.Concat(
            content.Comments.Count > 0 ? content.Comments.Select(c => c.Html) : content.CommentHtmlList).ToArray())
        {
            // Pasted text is never parsed and only adds to the body text.
            if (content?.Scope == "pastedText") { texts.Add(html); continue; }
            try
            {
                var dom = CQ.CreateFragment(html);
                texts.Add(dom.Text());
                foreach (var node in DescendantsAndSelf(dom))
                {
                    if (node.NodeType != NodeType.ELEMENT_NODE) continue;
                    if (node.NodeName.Equals("img", StringComparison.OrdinalIgnoreCase))
                        foreach (var attr in new[] { "src", "data-original-src", "data-src", "data-original" })
                        {
                            var raw = node.GetAttribute(attr);
                            if (raw != null && SafeUrl(raw)) fromHtml.Add(raw);
                        }
                    if (node.NodeName.Equals("a", StringComparison.OrdinalIgnoreCase))
                    {
                        var href = node.GetAttribute("href");
                        // An href counts only when its anchor has visible text. It is stored
                        // without SafeUrl filtering.
                        if (href != null && !string.IsNullOrWhiteSpace(CQ.Create(node).Text())) fromText.Add(href);
                    }
                }
            }
            catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or FormatException) { texts.Add(html); }
        }
        var body = string.Join("\n", texts);
        // Groups are indexed by Id, and the first of any duplicates wins.
        var groups = (info.Groups ?? []).Where(g => g != null && g.Id != null).GroupBy(g => g.Id!).ToDictionary(g => g.Key, g => g.First());
        var excluded = new List<int>();
        var covers = new List<PostCoverCandidate>();
        foreach (var candidate in info.CoverCandidates ?? [])
        {
            if (candidate == null || !SafeUrl(candidate.Url) || candidate.Kind is not ("cover" or "preview")) continue;
            // Without content, every valid candidate is kept unverified. Otherwise its URL must
            // appear as an image, as a link target or in the text.
            if (content is null || fromHtml.Contains(candidate.Url) || fromText.Contains(candidate.Url) || body.Contains(candidate.Url, StringComparison.Ordinal))
                covers.Add(candidate with { Evidence = Evidence(candidate.Evidence, body, content is not null) });
        }
        for (var i = 0; i < info.Resources.Count; i++)
        {
            var item = info.Resources[i];
            // Only resources embedded as an image can be excluded.
            if (item == null || !fromHtml.Contains(item.Link)) continue;
            var group = item.GroupId == null ? null : groups.GetValueOrDefault(item.GroupId);
            var requirement = item.Extraction?.Requirement;
            // Extraction evidence counts only for the required or notRequired requirement. A
            // non-blank piece found in the body keeps the resource.
            var role = requirement is "required" or "notRequired";
            var linked = role && item.Extraction?.Evidence is { } evidence && evidence.Any(e => !string.IsNullOrWhiteSpace(e) && body.Contains(e, StringComparison.Ordinal));
            // An image that is neither linked nor quoted in the text is excluded and offered as a
            // preview, carrying its group's verified evidence.
            if (!linked && !fromText.Contains(item.Link) && !body.Contains(item.Link, StringComparison.Ordinal))
            {
                excluded.Add(i);
                covers.Add(new PostCoverCandidate { Url = item.Link, Kind = "preview", Evidence = Evidence(group?.Evidence, body, true) });
            }
        }
        // For a duplicate URL the first candidate wins, so supplied covers beat derived previews.
        return new PostDownloadMediaView
        {
            ExcludedResourceIndices = excluded,
            CoverCandidates = covers.DistinctBy(c => c.Url, StringComparer.Ordinal).Take(128).ToList()
        };
    }

    public static PostDownloadInfo SeparateNewResult(PostContent content, PostDownloadInfo info)
    {
        // Calls Analyze directly, not the cache, and removes excluded resources by their original
        // index.
        var result = Analyze(content, info);
        var excluded = result.ExcludedResourceIndices.ToHashSet();
        var resources = info.Resources.Where((_, index) => !excluded.Contains(index)).ToList();
        // Groups survive only if a remaining resource references their Id.
        var usedGroups = resources.Select(r => r.GroupId).ToHashSet();
        return info with
        {
            Resources = resources,
            Groups = (info.Groups ?? []).Where(g => usedGroups.Contains(g.Id)).ToList(),
            CoverCandidates = result.CoverCandidates
        };
    }

    /// <summary>
    /// Keeps up to 8 distinct non-blank entries of at most 300 characters. When validate is set,
    /// each must occur verbatim in body.
    /// </summary>
    private static List<string> Evidence(IEnumerable<string>? values, string body, bool validate) => (values ?? [])
        .Where(e => !string.IsNullOrWhiteSpace(e) && e.Length <= 300 && (!validate || body.Contains(e, StringComparison.Ordinal)))
        .Distinct(StringComparer.Ordinal).Take(8).ToList();

    private static IEnumerable<IDomObject> DescendantsAndSelf(IEnumerable<IDomObject> roots)
    {
        // Depth-first pre-order walk. Pushing children in reverse makes nodes pop in document
        // order.
        var pending = new Stack<IDomObject>(roots.Reverse());
        while (pending.TryPop(out var node))
        {
            yield return node;
            foreach (var child in node.ChildNodes?.Reverse() ?? [])
                pending.Push(child);
        }
    }

    /// <summary>
    /// Accepts absolute http or https URLs of 1 to 2048 characters that have no user info.
    /// </summary>
    public static bool SafeUrl(string? value) => value is { Length: > 0 and <= 2048 }
        && Uri.TryCreate(value, UriKind.Absolute, out var uri)
        && uri.Scheme is "http" or "https" && uri.UserInfo.Length == 0;
}
