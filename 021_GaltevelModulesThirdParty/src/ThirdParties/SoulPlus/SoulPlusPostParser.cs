using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using CsQuery;
using Galtevel.Modules.ThirdParty.ThirdParties.SoulPlus.Models;

namespace Galtevel.Modules.ThirdParty.ThirdParties.SoulPlus;

/// <summary>
/// Reads a thread page: the title (h1#subject_tpc, else the page title), the posts (div[id^=read_],
/// read_tpc being the main post at floor 0, replies numbered in order), the balance (#sp_balance)
/// and in each post the locked blocks, found by their buy link (job.php?action=buytopic) and the
/// price written in the block ("售价 N").
/// </summary>
public static class SoulPlusPostParser
{
    public static bool IsSupportedUrl(string url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.Scheme is "http" or "https";

    public static SoulPlusPost Parse(string url, string html)
    {
        CQ dom = html;
        var title = dom["#subject_tpc"].Text().Trim();
        if (title == "") title = WebUtility.HtmlDecode(dom["title"].Text()).Trim();
        var posts = dom["div[id^=read_]"].ToList();
        var main = posts.FirstOrDefault(p => p.Id == "read_tpc");
        var comments = posts.Where(p => p != main).Select((p, i) => new SoulPlusPostComment
        {
            Id = p.Id["read_".Length..],
            Floor = (i + 1).ToString(CultureInfo.InvariantCulture),
            Author = p.GetAttribute("data-author"),
            PostedAt = p.GetAttribute("data-time"),
            Html = p.InnerHTML
        }).ToList();
        var mainHtml = main?.InnerHTML ?? "";
        decimal? balance = decimal.TryParse(dom["#sp_balance"].Text().Trim(), NumberStyles.Number,
            CultureInfo.InvariantCulture, out var b) ? b : null;
        TryCanonicalSnapshotFingerprint(url, title, mainHtml, comments, null, out var fingerprint, out var locks);
        return new SoulPlusPost
        {
            Title = title == "" ? null : title, MainHtml = mainHtml, Comments = comments,
            Locks = locks, Balance = balance, EvidenceFingerprint = fingerprint
        };
    }

    /// <summary>
    /// Rebuilds the locked blocks from the captured bodies and hashes the evidence (address, title,
    /// bodies) in one fixed form; false when the address is not a forum address.
    /// </summary>
    public static bool TryCanonicalSnapshotFingerprint(string url, string? title, string mainHtml,
        System.Collections.Generic.IReadOnlyList<SoulPlusPostComment> comments, string? sourceFingerprint, out string fingerprint,
        out List<SoulPlusLockedBlock> locks)
    {
        fingerprint = "";
        locks = [];
        if (!IsSupportedUrl(url)) return false;
        locks.AddRange(LockedBlocks(url, "0", mainHtml));
        foreach (var comment in comments) locks.AddRange(LockedBlocks(url, comment.Floor, comment.Html));
        fingerprint = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new
        {
            url, title, mainHtml, comments = comments.Select(c => new { c.Floor, c.Html })
        }))));
        return true;
    }

    private static IEnumerable<SoulPlusLockedBlock> LockedBlocks(string url, string floor, string html)
    {
        CQ dom = html;
        var index = 0;
        foreach (var link in dom["a[href*='action=buytopic']"].ToList())
        {
            var block = link.ParentNode ?? link;
            var context = WebUtility.HtmlDecode(block.InnerText ?? "").Trim();
            var price = Regex.Match(context, @"售价\s*(\d+(?:\.\d+)?)");
            var href = new Uri(new Uri(url), WebUtility.HtmlDecode(link.GetAttribute("href"))).AbsoluteUri;
            var pid = Regex.Match(href, @"[?&]pid=([^&]+)");
            yield return new SoulPlusLockedBlock
            {
                Url = href,
                Price = price.Success ? decimal.Parse(price.Groups[1].Value, CultureInfo.InvariantCulture) : null,
                IsBought = false,
                BlockId = floor + ":" + index++,
                Floor = floor,
                PurchaseTargetId = pid.Success ? pid.Groups[1].Value : null,
                ContextText = context
            };
        }
    }
}
