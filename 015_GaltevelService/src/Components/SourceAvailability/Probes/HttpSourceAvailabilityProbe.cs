/*
 * Checks a generic HTTP(S) link with a HEAD request, and falls back to a one-byte ranged GET when
 * the host answers 405 or 501; either response is mapped through FromResponse.
 */
using System.Net;
using System.Net.Http.Headers;

namespace Galtevel.Service.Components.SourceAvailability.Probes;

/// <summary>
/// Any other HTTP(S) link: a HEAD request, or a GET of its first byte where the host refuses HEAD,
/// following redirects.
/// </summary>
public sealed class HttpSourceAvailabilityProbe(IHttpClientFactory clients) : ISourceAvailabilityProbe
{
    public bool Accepts(Uri link) => link.Scheme == Uri.UriSchemeHttp || link.Scheme == Uri.UriSchemeHttps;

    public async Task<SourceAvailabilityProbeResult> ProbeAsync(Uri link, string? accessCode, CancellationToken ct)
    {
        var client = clients.CreateClient("Galtevel.SourceAvailability.Http");
        // Any HEAD status other than 405 or 501 is final, and the HEAD response is disposed before
        // the GET is sent.
        using (var head = await client.SendAsync(new HttpRequestMessage(HttpMethod.Head, link), ct))
            if (head.StatusCode is not (HttpStatusCode.MethodNotAllowed or HttpStatusCode.NotImplemented))
                return SourceAvailabilityProbeResult.FromResponse(head);
        using var request = new HttpRequestMessage(HttpMethod.Get, link);
        // Range 0-0 asks for only the first byte; a 206 or a full 200 both count as success.
        request.Headers.Range = new RangeHeaderValue(0, 0);
        // ResponseHeadersRead returns once the headers arrive, so a host that ignores the range
        // does not have its whole body read.
        using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
        return SourceAvailabilityProbeResult.FromResponse(response);
    }
}
