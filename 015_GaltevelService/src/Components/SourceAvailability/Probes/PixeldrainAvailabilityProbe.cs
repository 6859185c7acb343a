/*
 * Turns a Pixeldrain file or list link into its API address and reports how the host answered a
 * GET of that address. Only the headers are read.
 */
namespace Galtevel.Service.Components.SourceAvailability.Probes;

/// <summary>Pixeldrain files (pixeldrain.com/u/ID) and lists (/l/ID), read through Pixeldrain's API.</summary>
public sealed class PixeldrainAvailabilityProbe(IHttpClientFactory clients) : ISourceAvailabilityProbe
{
    public bool Accepts(Uri link) => link.IdnHost == "pixeldrain.com" && Api(link) != null;

    public async Task<SourceAvailabilityProbeResult> ProbeAsync(Uri link, string? accessCode, CancellationToken ct)
    {
        using var response = await clients.CreateClient("Galtevel.SourceAvailability.Pixeldrain")
            .GetAsync(Api(link), HttpCompletionOption.ResponseHeadersRead, ct);
        // ResolvedUrl is cleared because the request went to the API address, not to the link.
        return SourceAvailabilityProbeResult.FromResponse(response) with { ResolvedUrl = null };
    }

    /// <summary>
    /// A path matches only with exactly two segments. For example, /u/abc becomes
    /// /api/file/abc/info, while /u/abc/x or /d/abc gives null, which Accepts rejects.
    /// </summary>
    private static string? Api(Uri link) => link.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries) switch
    {
        ["u", var id] => $"https://pixeldrain.com/api/file/{Uri.EscapeDataString(id)}/info",
        ["l", var id] => $"https://pixeldrain.com/api/list/{Uri.EscapeDataString(id)}",
        _ => null
    };
}
