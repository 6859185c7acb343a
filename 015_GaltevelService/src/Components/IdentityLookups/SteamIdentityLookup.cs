/*
 * Resolves a Steam app ID to its name and header image, requesting app details with the "schinese"
 * language argument.
 */
using Galtevel.Abstractions.Services;
using Galtevel.RenviRix.Models.Constants;
using Galtevel.Modules.ThirdParty.ThirdParties.Steam;

namespace Galtevel.Service.Components.IdentityLookups;

public class SteamIdentityLookup(SteamClient client) : IExternalIdentityLookup
{
    public ThirdPartyId ThirdPartyId => ThirdPartyId.Steam;

    public async Task<ExternalIdentityDetail?> Lookup(string sourceKey, CancellationToken ct)
    {
        // Keys that are not a whole number, such as "abc" or "12.5", return null before the client
        // is called.
        if (!int.TryParse(sourceKey, out var appId)) return null;
        var detail = await client.GetAppDetails(appId, "schinese", ct);
        return detail == null
            ? null
            : new ExternalIdentityDetail(sourceKey, detail.Name,
                string.IsNullOrEmpty(detail.HeaderImage) ? null : [detail.HeaderImage]);
    }
}
