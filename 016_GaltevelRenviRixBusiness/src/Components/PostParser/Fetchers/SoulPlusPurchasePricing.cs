/*
 * Groups SoulPlus locked blocks by the purchase endpoint they point to and quotes a price for each
 * group. TryGetTargetKey checks that the post is a /read.php thread URL with exactly one tid. It
 * then uses TryEndpoint to resolve the block's URL to a /job.php buytopic endpoint for that
 * thread. The resulting key combines the endpoint with the single floor shared by all unbought
 * blocks on that endpoint. TryQuote requires every block in the list to share one key and uses the
 * first block's price.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web;
using Galtevel.Modules.PostParser.Models.Domain;
using Galtevel.Modules.PostParser.Services;
using Galtevel.Modules.ThirdParty.ThirdParties.SoulPlus;

namespace Galtevel.RenviRix.Business.Components.PostParser.Fetchers;

internal sealed class SoulPlusPurchasePricing : ISharedContentPurchasePricing
{
    /// <summary>
    /// Prefix for keys whose floor could not be fixed; such keys still group blocks, but TryQuote
    /// gives no price for them.
    /// </summary>
    private const string InvalidFloor = "soulplus:invalid-floor:";

    public bool TryGetTargetKey(PostContent content, PostContentLock block, out string key)
    {
        key = "";
        if (!string.Equals(content.SourceHint, nameof(Models.Domain.Constants.PostParserSource.SoulPlus),
                StringComparison.OrdinalIgnoreCase) || content.SourceUrl == null ||
            !SoulPlusPostParser.IsSupportedUrl(content.SourceUrl) ||
            !Uri.TryCreate(content.SourceUrl, UriKind.Absolute, out var post) ||
            post.AbsolutePath != "/read.php")
        {
            return false;
        }

        // The query must hold exactly one tid, written as tid=N or tid-N, optionally followed by
        // .html. For example, tid=123&page=2 gives thread 123, while a query with two tid tokens
        // is rejected.
        var match = Regex.Matches(post.Query.TrimStart('?'), @"(?:^|&)(?:tid=|tid-)(?<id>[0-9]+)(?:\.html)?(?=&|$|-)");
        if (match.Count != 1 || !PositiveId(match[0].Groups["id"].Value, out var threadId) ||
            !TryEndpoint(post, threadId, block.Url, out var target, out var mainPost))
        {
            return false;
        }

        // Only unbought blocks resolving to this same endpoint contribute floors, and duplicates
        // collapse to one.
        var floors = content.Locks.Where(l => !l.IsBought && TryEndpoint(post, threadId, l.Url, out var t, out _) &&
            t == target).Select(l => l.Floor).Distinct(StringComparer.Ordinal).ToList();
        // The key falls back to InvalidFloor while still returning true in three cases: the floors
        // disagree, the floor is not a plain number, or the floor contradicts the endpoint (tpc
        // needs floor 0, a post id needs a floor above 0).
        if (floors.Count != 1 || !int.TryParse(
            floors[0], NumberStyles.None, CultureInfo.InvariantCulture, out var floor) ||
            (mainPost ? floor != 0 : floor <= 0))
        {
            key = InvalidFloor + target;
        }
        else
        {
            key = "soulplus:" + target + ":floor:" + floor.ToString(CultureInfo.InvariantCulture);
        }
        return true;
    }

    private static bool TryEndpoint(Uri post, long threadId, string url, out string target, out bool mainPost)
    {
        target = "";
        mainPost = false;
        if (!Uri.TryCreate(url, UriKind.Absolute, out var link) ||
            !SoulPlusPostParser.IsSupportedUrl(link.AbsoluteUri) || link.Scheme != post.Scheme ||
            link.Authority != post.Authority || link.AbsolutePath != "/job.php" ||
            link.Fragment.Length != 0)
        {
            return false;
        }

        var query = HttpUtility.ParseQueryString(link.Query);
        // Only these five keys are allowed, each exactly once. action must be buytopic, tid must
        // equal the thread id, and pid must be present; verify and page are permitted but not
        // read.
        if (query.AllKeys.Any(k => k is not ("action" or "tid" or "pid" or "verify" or "page")) ||
            query.AllKeys.Any(k => query.GetValues(k)?.Length != 1) ||
            query.GetValues("action") is not [var action] || action != "buytopic" ||
            query.GetValues("tid") is not [var tidText] || !PositiveId(tidText, out var tid) || tid != threadId ||
            query.GetValues("pid") is not [var floor])
        {
            return false;
        }

        // pid=tpc marks the thread's main post; any other pid must be a positive number.
        mainPost = floor == "tpc";
        long postId = 0;
        if (!mainPost && !PositiveId(floor, out postId))
        {
            return false;
        }
        // The scheme and authority are part of the target, so the same ids on another host give a
        // different key.
        target = link.GetLeftPart(UriPartial.Authority) + ":" + threadId.ToString(CultureInfo.InvariantCulture) +
            ":" + (mainPost ? "tpc" : postId.ToString(CultureInfo.InvariantCulture));
        return true;
    }

    public bool TryQuote(PostContent content, IReadOnlyList<PostContentLock> orderedBlocks,
        out decimal? price)
    {
        price = null;
        // An empty list, or any block resolving to a different key, yields false with a null
        // price.
        if (orderedBlocks.Count == 0 || !TryGetTargetKey(content, orderedBlocks[0], out var key) ||
            orderedBlocks.Any(block => !TryGetTargetKey(content, block, out var current) ||
                                        current != key))
        {
            return false;
        }
        // The blocks do group together, but their floor is unreliable, so this succeeds with no
        // price.
        if (key.StartsWith(InvalidFloor, StringComparison.Ordinal))
        {
            return true;
        }

        var lead = orderedBlocks[0];
        // Only the lead block's price is used; a missing or negative price gives a null quote
        // while still returning true.
        price = lead.Price is { } amount && amount >= 0 ? lead.Price : null;
        return true;
    }

    /// <summary>
    /// NumberStyles.None rejects signs, whitespace and separators, so "+5" or " 5" fail, and zero
    /// fails the positive check.
    /// </summary>
    private static bool PositiveId(string value, out long id) =>
        long.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out id) && id > 0;
}
