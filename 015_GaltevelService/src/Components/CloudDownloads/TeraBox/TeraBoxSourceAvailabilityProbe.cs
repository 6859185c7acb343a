/*
 * Recognizes TeraBox share links by host and short URL, then checks their availability by reusing
 * the Baidu share probe's short-URL lookup against the TeraBox site.
 */
using Galtevel.Service.Components.SourceAvailability.Probes;

namespace Galtevel.Service.Components.CloudDownloads.TeraBox;

/// <summary>TeraBox share links (terabox.com/s/1SURL and its other domains), checked like Baidu shares.</summary>
public sealed class TeraBoxSourceAvailabilityProbe(IHttpClientFactory clients) : ISourceAvailabilityProbe
{
    private static readonly string[] Domains =
        ["terabox.com", "terabox.app", "1024terabox.com", "teraboxapp.com", "freeterabox.com", "teraboxshare.com"];

    public bool Accepts(Uri link) =>
        Domains.Any(d => link.IdnHost == d || link.IdnHost == "www." + d) &&
        BaiduShareAvailabilityProbe.ShortUrl(link) != null;

    public Task<SourceAvailabilityProbeResult> ProbeAsync(Uri link, string? accessCode, CancellationToken ct) =>
        BaiduShareAvailabilityProbe.ShortUrlInfoAsync(clients, "https://www.terabox.com",
            BaiduShareAvailabilityProbe.ShortUrl(link)!, ct);
}
