/*
 * Fetches one work's product info from the configured site by id and turns the JSON answer into a
 * name and at most one cover address, or null when the answer does not list that id.
 */
using System.Text.Json;
using Bootstrap.Components.Configuration.Abstractions;

namespace Galtevel.Modules.ThirdParty.ThirdParties.DLsite;

public record DLsiteOptions
{
    /// <summary>The site's address, e.g. https://www.dlsite.com.</summary>
    public string BaseUrl { get; set; } = "";
}

public sealed record DLsiteWorkDetail(string Name, List<string>? CoverUrls);

/// <summary>A work's product info (maniax/product/info/ajax), asked at the configured base address.</summary>
public class DLsiteClient(IHttpClientFactory httpClientFactory, IBOptions<DLsiteOptions> options)
{
    public async Task<DLsiteWorkDetail?> ParseWorkDetailById(string id, CancellationToken ct)
    {
        // The leading slash makes the path absolute, so any path on BaseUrl is dropped and only
        // its scheme and host remain.
        var address = new Uri(new Uri(options.Value.BaseUrl), $"/maniax/product/info/ajax?product_id={Uri.EscapeDataString(id)}");
        // GetStringAsync throws on a non-success status instead of returning null.
        var json = await httpClientFactory.CreateClient(nameof(DLsiteClient)).GetStringAsync(address, ct);
        using var document = JsonDocument.Parse(json);
        // {"<id>": {"work_name": ..., "work_image": "//img..."}}; an unknown id answers an empty list.
        if (document.RootElement.ValueKind != JsonValueKind.Object || !document.RootElement.TryGetProperty(id, out var work))
            return null;
        var image = work.TryGetProperty("work_image", out var value) ? value.GetString() : null;
        return new DLsiteWorkDetail(work.GetProperty("work_name").GetString() ?? "",
            string.IsNullOrEmpty(image) ? null : [image.StartsWith("//") ? "https:" + image : image]);
    }
}
