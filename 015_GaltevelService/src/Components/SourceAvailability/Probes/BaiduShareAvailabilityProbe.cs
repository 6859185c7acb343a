using System.Net.Http.Json;
using System.Text.Json;

namespace Galtevel.Service.Components.SourceAvailability.Probes;

/// <summary>
/// Baidu share links (pan.baidu.com/s/1SURL or /share/init?surl=SURL), checked with the share's
/// short-link info, which answers errno 0 for a share that stands.
/// </summary>
public sealed class BaiduShareAvailabilityProbe(IHttpClientFactory clients) : ISourceAvailabilityProbe
{
    public bool Accepts(Uri link) => link.IdnHost is "pan.baidu.com" or "yun.baidu.com" && ShortUrl(link) != null;

    public Task<SourceAvailabilityProbeResult> ProbeAsync(Uri link, string? accessCode, CancellationToken ct) =>
        ShortUrlInfoAsync(clients, "https://pan.baidu.com", ShortUrl(link)!, ct);

    /// <summary>The share's short URL: the segment after /s/, or 1 and the surl parameter.</summary>
    public static string? ShortUrl(Uri link)
    {
        var path = link.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries);
        if (path is ["s", var shortUrl]) return shortUrl;
        var surl = System.Web.HttpUtility.ParseQueryString(link.Query)["surl"];
        return string.IsNullOrEmpty(surl) ? null : "1" + surl;
    }

    /// <summary>
    /// Asks the host's short-link info (the same on Baidu and TeraBox): errno 0 is a standing
    /// share, -7, -9, -21 and 105 one that is gone or never was.
    /// </summary>
    public static async Task<SourceAvailabilityProbeResult> ShortUrlInfoAsync(IHttpClientFactory clients,
        string origin, string shortUrl, CancellationToken ct)
    {
        var answer = await clients.CreateClient("Galtevel.SourceAvailability.Http").GetFromJsonAsync<JsonElement>(
            $"{origin}/api/shorturlinfo?shorturl={Uri.EscapeDataString(shortUrl)}&root=1", ct);
        var errno = answer.GetProperty("errno").GetInt32();
        var detail = $"The share answered errno {errno}.";
        return errno switch
        {
            0 => SourceAvailabilityProbeResult.Available(detail),
            -7 or -9 or -21 or 105 => SourceAvailabilityProbeResult.Unavailable(detail),
            _ => SourceAvailabilityProbeResult.Unknown(detail)
        };
    }
}
