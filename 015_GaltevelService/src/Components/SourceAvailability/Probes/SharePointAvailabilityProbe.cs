namespace Galtevel.Service.Components.SourceAvailability.Probes;

/// <summary>
/// SharePoint and OneDrive for work share links (TENANT.sharepoint.com/:x:/...): followed to the
/// shared item; a link that no longer lets anyone in leads to the Microsoft sign-in page.
/// </summary>
public sealed class SharePointAvailabilityProbe(IHttpClientFactory clients) : ISourceAvailabilityProbe
{
    public bool Accepts(Uri link) => link.IdnHost.EndsWith(".sharepoint.com", StringComparison.Ordinal);

    public async Task<SourceAvailabilityProbeResult> ProbeAsync(Uri link, string? accessCode, CancellationToken ct)
    {
        using var response = await clients.CreateClient("Galtevel.SourceAvailability.Http")
            .GetAsync(link, HttpCompletionOption.ResponseHeadersRead, ct);
        return response.RequestMessage?.RequestUri?.IdnHost == "login.microsoftonline.com"
            ? SourceAvailabilityProbeResult.Unavailable("The link asks to sign in.")
            : SourceAvailabilityProbeResult.FromResponse(response);
    }
}
