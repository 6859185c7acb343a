using System.Collections.Generic;
using System.Linq;
using Galtevel.Modules.PostParser.Models.Domain;

namespace Galtevel.RenviRix.Business.Components.PostParser.Fetchers;

/// <summary>
/// Unbought drops locks without a URL, since nothing could be bought. IsWithin treats an unknown
/// price as over any limit.
/// </summary>
public static class SharedContentLockExtensions
{
    /// <summary>Unbought locks with a non-empty URL, preserving lock order.</summary>
    public static IEnumerable<PostContentLock> Unbought(this IEnumerable<PostContentLock> locks) =>
        locks.Where(l => !l.IsBought && !string.IsNullOrEmpty(l.Url));

    /// <summary>True when the block's price is known and at most <paramref name="limit"/>.</summary>
    public static bool IsWithin(this PostContentLock lockedContent, decimal limit) =>
        lockedContent.Price is { } p && p <= limit;
}
