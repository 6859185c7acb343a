using System.Net;

namespace Galtevel.Service.Components.SourceAvailability.Probes;

/// <summary>
/// Google Drive folders (drive.google.com/drive/folders/ID), read through the folder's public
/// embedded view: it lists a folder shared with anyone with the link, answers 404 for a removed
/// one and sends a folder that is not shared to the sign-in page.
/// </summary>
public sealed class GoogleDriveFolderAvailabilityProbe(IHttpClientFactory clients) : ISourceAvailabilityProbe
{
    public static bool AllowedEndpoint(Uri uri) =>
        uri.Scheme == Uri.UriSchemeHttps && uri.IdnHost == "drive.google.com" && uri.IsDefaultPort &&
        uri.UserInfo.Length == 0 && uri.AbsolutePath == "/embeddedfolderview";

    public bool Accepts(Uri link) => link.IdnHost == "drive.google.com" && FolderId(link) != null;

    public async Task<SourceAvailabilityProbeResult> ProbeAsync(Uri link, string? accessCode, CancellationToken ct)
    {
        using var response = await clients.CreateClient("Galtevel.SourceAvailability.GoogleDriveFolder").GetAsync(
            $"https://drive.google.com/embeddedfolderview?id={Uri.EscapeDataString(FolderId(link)!)}",
            HttpCompletionOption.ResponseHeadersRead, ct);
        if (response.StatusCode is HttpStatusCode.Found or HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
            return SourceAvailabilityProbeResult.Unavailable("The folder is not shared with anyone with the link.");
        return SourceAvailabilityProbeResult.FromResponse(response) with { ResolvedUrl = null };
    }

    /// <summary>The ID after folders/ in /drive/folders/ID or /drive/u/N/folders/ID.</summary>
    private static string? FolderId(Uri link)
    {
        var path = link.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries);
        var at = Array.IndexOf(path, "folders");
        return path is ["drive", ..] && at > 0 && at + 1 < path.Length ? path[at + 1] : null;
    }
}
