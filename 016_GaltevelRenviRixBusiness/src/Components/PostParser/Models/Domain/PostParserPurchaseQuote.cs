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

    /// <summary>
    /// The offers that may be bought: priced above zero and at most the threshold, and only while
    /// their sum leaves the reserve of a known balance; otherwise none.
    /// </summary>
    public static PostParserEligibleQuote Create(PostContent content, decimal threshold, decimal reserve)
    {
        var eligible = Offers(content, null).Where(l => l.Price > 0 && l.Price <= threshold).ToList();
        if (content.Balance is null || eligible.Sum(l => l.Price!.Value) > content.Balance - reserve) eligible = [];
        return new PostParserEligibleQuote(eligible.Select(l => l.Url).ToList(), eligible.Sum(l => l.Price!.Value),
            eligible.FirstOrDefault()?.CurrencyCode ?? "", eligible.FirstOrDefault()?.CurrencyName);
    }
}

public sealed record PostParserEligibleQuote(List<string> EligibleLockUrls, decimal EligibleTotal, string CurrencyCode,
    string? CurrencyName);
