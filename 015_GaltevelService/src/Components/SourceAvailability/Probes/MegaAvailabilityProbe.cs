using System.Net.Http.Json;
using System.Text.Json;
using Galtevel.Modules.Downloader.Cloud;

namespace Galtevel.Service.Components.SourceAvailability.Probes;

/// <summary>
/// MEGA public links, read through MEGA's API: a file's attributes, or an error number below zero
/// for a node that is gone (-9) or taken down (-16). Folders are read with a folder handle in the
/// endpoint's query, which the metadata client does not send, so their answer stays unknown.
/// </summary>
public sealed class MegaAvailabilityProbe(IHttpClientFactory clients) : ISourceAvailabilityProbe
{
    public bool Accepts(Uri link) => MegaPublicShare.Parse(link) != null;

    public async Task<SourceAvailabilityProbeResult> ProbeAsync(Uri link, string? accessCode, CancellationToken ct)
    {
        var share = MegaPublicShare.Parse(link)!;
        if (share.IsFolder)
            return SourceAvailabilityProbeResult.Unknown("MEGA folder links are not checked.");
        using var response = await clients.CreateClient("Mega.PublicShareMetadata").PostAsJsonAsync(
            MegaPublicShare.MetadataEndpoint, new[] { new { a = "g", p = share.Handle } }, ct);
        var answer = await response.Content.ReadFromJsonAsync<JsonElement>(ct);
        var first = answer.ValueKind == JsonValueKind.Array ? answer[0] : answer;
        if (first.ValueKind == JsonValueKind.Object)
            return SourceAvailabilityProbeResult.Available();
        var error = first.GetInt32();
        return error is -9 or -16
            ? SourceAvailabilityProbeResult.Unavailable($"MEGA answered {error}.")
            : SourceAvailabilityProbeResult.Unknown($"MEGA answered {error}.");
    }
}
