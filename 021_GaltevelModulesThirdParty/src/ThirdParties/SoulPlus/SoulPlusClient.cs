/*
 * Fetches forum pages with the configured login cookie and hands post HTML to SoulPlusPostParser.
 * GetPost and BuyLockedContent both go through Send, which rebases any link onto BaseUrl, so the
 * cookie is sent only to that address. Buying locked content is a plain GET of the lock URL whose
 * body is discarded. PurchaseAccountKey derives a short key from the cookie, so each login gets
 * its own key.
 */
using System.Security.Cryptography;
using System.Text;
using Bootstrap.Components.Configuration.Abstractions;
using Galtevel.Modules.ThirdParty.ThirdParties.SoulPlus.Models;

namespace Galtevel.Modules.ThirdParty.ThirdParties.SoulPlus;

/// <summary>
/// The forum client. A link's path and query are sent to the configured base address, with the
/// login cookie of the options.
/// </summary>
public class SoulPlusClient(IHttpClientFactory httpClientFactory, IBOptions<SoulPlusOptions> options)
{
    /// <summary>
    /// Takes the first 16 hex characters (8 bytes) of the cookie's SHA-256. A null cookie and an
    /// empty one give the same key.
    /// </summary>
    public string PurchaseAccountKey =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(options.Value.Cookie ?? "")))[..16];

    public async Task<SoulPlusPost> GetPost(string link, CancellationToken ct)
    {
        var html = await Send(link, ct);
        return SoulPlusPostParser.Parse(link, html);
    }

    public Task BuyLockedContent(string lockUrl, CancellationToken ct) => Send(lockUrl, ct);

    private async Task<string> Send(string link, CancellationToken ct)
    {
        // RelativeOrAbsolute accepts both "/read.php?tid=1" and full links. An absolute link keeps
        // only its path and query; a relative one is resolved as written.
        var target = new Uri(link, UriKind.RelativeOrAbsolute);
        var address = new Uri(new Uri(options.Value.BaseUrl),
            target.IsAbsoluteUri ? target.PathAndQuery : link);
        using var request = new HttpRequestMessage(HttpMethod.Get, address);
        if (!string.IsNullOrEmpty(options.Value.Cookie)) request.Headers.Add("Cookie", options.Value.Cookie);
        using var response = await httpClientFactory.CreateClient(nameof(SoulPlusClient)).SendAsync(request, ct);
        // A non-success status throws HttpRequestException. GetPost and BuyLockedContent therefore
        // fail rather than return empty content.
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadAsStringAsync(ct);
    }
}
