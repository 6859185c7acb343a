using System.Security.Cryptography;
using System.Text;
using Galtevel.Service.Components.CloudDownloads.WebProviders;

namespace Galtevel.Service.Components.SourceAvailability.Probes;

/// <summary>GoFile links (gofile.io/d/ID), read through GoFile's contents API as an anonymous account.</summary>
public sealed class GoFileAvailabilityProbe(IHttpClientFactory clients, GoFileAnonymousSession session,
    IGoFileWebsiteToken websiteToken) : ISourceAvailabilityProbe
{
    public bool Accepts(Uri link) =>
        link.IdnHost is "gofile.io" or "www.gofile.io" && link.AbsolutePath.StartsWith("/d/", StringComparison.Ordinal);

    public async Task<SourceAvailabilityProbeResult> ProbeAsync(Uri link, string? accessCode, CancellationToken ct)
    {
        var id = link.AbsolutePath["/d/".Length..].Trim('/');
        var url = $"{GoFileMetadataHttp.Api}contents/{Uri.EscapeDataString(id)}?wt={await websiteToken.GetAsync(ct)}";
        if (!string.IsNullOrEmpty(accessCode))
            url += "&password=" + Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(accessCode)));
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        request.Headers.Authorization = new("Bearer", await session.GetTokenAsync(ct));
        using var response = await clients.CreateClient(GoFileMetadataHttp.ClientName).SendAsync(request, ct);
        var (_, status) = await GoFileMetadataHttp.ReadAsync(response, ct);
        var detail = $"GoFile answered {status}.";
        return status switch
        {
            "ok" or "error-passwordRequired" => SourceAvailabilityProbeResult.Available(detail),
            "error-notFound" or "error-notPublic" => SourceAvailabilityProbeResult.Unavailable(detail),
            _ => SourceAvailabilityProbeResult.Unknown(detail)
        };
    }
}
