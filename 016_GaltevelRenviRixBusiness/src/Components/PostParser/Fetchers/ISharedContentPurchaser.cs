using System.Threading;
using System.Threading.Tasks;
using Galtevel.RenviRix.Business.Components.PostParser.Models.Domain.Constants;

namespace Galtevel.RenviRix.Business.Components.PostParser.Fetchers;

/// <summary>
/// Buys a single locked block of a shared-content post. A locked block is
/// identified by its own URL; the source's client carries the authentication.
/// </summary>
public interface ISharedContentPurchaser
{
    /// <summary>
    /// Source picks the client; AccountKey below separates accounts that share one source.
    /// </summary>
    PostParserSource Source { get; }

    /// <summary>Key identifying the purchasing account; defaults to the source name.</summary>
    string AccountKey => Source.ToString();

    /// <summary>Purchases the locked block identified by its own URL.</summary>
    Task BuyAsync(string lockUrl, CancellationToken ct);
}

/// <summary>SoulPlus purchase: forwards the locked block's URL to the SoulPlus client.</summary>
public class SoulPlusPurchaser(Galtevel.Modules.ThirdParty.ThirdParties.SoulPlus.SoulPlusClient spClient)
    : ISharedContentPurchaser
{
    private Galtevel.Modules.ThirdParty.ThirdParties.SoulPlus.SoulPlusClient client = spClient;

    public PostParserSource Source => PostParserSource.SoulPlus;

    /// <summary>
    /// Adds the client's account key so two SoulPlus accounts never share a key. The default would
    /// give only the bare source name.
    /// </summary>
    public string AccountKey => "SoulPlus:" + client.PurchaseAccountKey;

    /// <summary>
    /// The block's URL is the only purchase input. Cancellation goes straight to the client.
    /// </summary>
    public Task BuyAsync(
        string lockUrl,
        CancellationToken ct) => client.BuyLockedContent(lockUrl, ct);
}
