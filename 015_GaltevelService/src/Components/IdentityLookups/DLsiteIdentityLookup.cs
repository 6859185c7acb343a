/*
 * Resolves a DLsite work ID to its name and cover images through the DLsite client; a null detail
 * means the lookup found nothing.
 */
using Galtevel.Abstractions.Services;
using Galtevel.RenviRix.Models.Constants;
using Galtevel.Modules.ThirdParty.ThirdParties.DLsite;

namespace Galtevel.Service.Components.IdentityLookups;

public class DLsiteIdentityLookup(DLsiteClient client) : IExternalIdentityLookup
{
    public ThirdPartyId ThirdPartyId => ThirdPartyId.DLsite;

    public async Task<ExternalIdentityDetail?> Lookup(string sourceKey, CancellationToken ct)
    {
        var detail = await client.ParseWorkDetailById(sourceKey, ct);
        // A null cover list stays null instead of becoming an empty list.
        return detail == null
            ? null
            : new ExternalIdentityDetail(sourceKey, detail.Name,
                detail.CoverUrls == null ? null : [.. detail.CoverUrls]);
    }
}
