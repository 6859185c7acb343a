/*
 * Resolves a Bangumi subject key to its name and cover by parsing the subject's page, and maps a
 * missing result to null.
 */
using Galtevel.Abstractions.Services;
using Galtevel.RenviRix.Models.Constants;
using Galtevel.Modules.ThirdParty.ThirdParties.Bangumi;

namespace Galtevel.Service.Components.IdentityLookups;

public class BangumiIdentityLookup(BangumiClient client) : IExternalIdentityLookup
{
    public ThirdPartyId ThirdPartyId => ThirdPartyId.Bangumi;

    public async Task<ExternalIdentityDetail?> Lookup(string sourceKey, CancellationToken ct)
    {
        // The key goes into the subject URL unchanged; the cancellation token is not passed to
        // this call.
        var detail = await client.ParseDetail($"https://bgm.tv/subject/{sourceKey}");
        // An empty or null cover becomes a null list rather than a list holding an empty string.
        return detail == null
            ? null
            : new ExternalIdentityDetail(sourceKey, detail.Name,
                string.IsNullOrEmpty(detail.CoverUrl) ? null : [detail.CoverUrl]);
    }
}
