/*
 * Asks the store's appdetails endpoint about one app and maps its name and header image into a
 * SteamAppDetail. The reply is keyed by the app id as a string; a missing key, a false success
 * flag or absent data yields null.
 */
using System.Text.Json;
using Bootstrap.Components.Configuration.Abstractions;

namespace Galtevel.Modules.ThirdParty.ThirdParties.Steam;

public record SteamOptions
{
    /// <summary>The store's address, e.g. https://store.steampowered.com.</summary>
    public string BaseUrl { get; set; } = "";
}

public sealed record SteamAppDetail(string Name, string? HeaderImage);

/// <summary>The store's app details (api/appdetails), asked at the configured base address.</summary>
public class SteamClient(IHttpClientFactory httpClientFactory, IBOptions<SteamOptions> options)
{
    public async Task<SteamAppDetail?> GetAppDetails(int appId, string language, CancellationToken ct)
    {
        // The leading "/" replaces any path on BaseUrl. The language is escaped, so a value such
        // as "zh cn" cannot break the query.
        var address = new Uri(new Uri(options.Value.BaseUrl), $"/api/appdetails?appids={appId}&l={Uri.EscapeDataString(language)}");
        // GetStringAsync throws on a non-success status, unlike the null returns for an unknown
        // app below.
        var json = await httpClientFactory.CreateClient(nameof(SteamClient)).GetStringAsync(address, ct);
        using var document = JsonDocument.Parse(json);
        // {"<appId>": {"success": true, "data": {"name": ..., "header_image": ...}}}
        if (!document.RootElement.TryGetProperty(appId.ToString(), out var app) ||
            !app.TryGetProperty("success", out var success) || !success.GetBoolean() ||
            !app.TryGetProperty("data", out var data))
            return null;
        // A data object without "name" throws KeyNotFoundException; a JSON null name becomes "". A
        // missing header_image gives null.
        return new SteamAppDetail(data.GetProperty("name").GetString() ?? "",
            data.TryGetProperty("header_image", out var image) ? image.GetString() : null);
    }
}
