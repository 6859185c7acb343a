using Galtevel.Modules.PostParser.Models.Domain;
using Galtevel.Modules.PostParser.Services;

namespace Galtevel.RenviRix.Business.Components.PostParser.Models.Domain;

public static class PostParserPurchaseQuote
{
    /// <summary>
    /// The locks that could be bought: the given blocking ones, else the content's blocking locks,
    /// unbought and with a link.
    /// </summary>
    public static IEnumerable<PostContentLock> Offers(PostContent content, IReadOnlyList<PostContentLock>? blocking) =>
        (blocking ?? PostContentReadinessPolicy.BlockingLocks(content))
        .Where(l => !l.IsBought && !string.IsNullOrEmpty(l.Url));
}
