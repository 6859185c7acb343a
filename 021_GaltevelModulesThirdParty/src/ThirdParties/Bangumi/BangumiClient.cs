/*
 * Fetches one subject page from the configured site and scrapes its title and cover with CSS
 * selectors. Only the link's path and query are kept and resolved against BaseUrl, so the link's
 * own host is never contacted. A failed status or a page without a title yields null.
 */
using Bootstrap.Components.Configuration.Abstractions;
using CsQuery;

namespace Galtevel.Modules.ThirdParty.ThirdParties.Bangumi;

public record BangumiOptions
{
    /// <summary>The site's address, e.g. https://bgm.tv.</summary>
    public string BaseUrl { get; set; } = "";
}

public sealed record BangumiSubjectDetail(string Name, string? CoverUrl);

/// <summary>A subject page; the link's path is asked at the configured base address.</summary>
public class BangumiClient(IHttpClientFactory httpClientFactory, IBOptions<BangumiOptions> options)
{
    public async Task<BangumiSubjectDetail?> ParseDetail(string link)
    {
        // new Uri(link) needs an absolute link; a relative one throws UriFormatException before
        // any request is sent.
        var address = new Uri(new Uri(options.Value.BaseUrl), new Uri(link).PathAndQuery);
        using var response = await httpClientFactory.CreateClient(nameof(BangumiClient)).GetAsync(address);
        if (!response.IsSuccessStatusCode) return null;
        CQ page = await response.Content.ReadAsStringAsync();
        var name = page["h1.nameSingle a"].Text().Trim();
        // A page with no h1.nameSingle title is treated as not a subject page.
        if (name.Length == 0) return null;
        var cover = page["img.cover"].Attr("src");
        return new BangumiSubjectDetail(name, string.IsNullOrEmpty(cover) ? null : cover.StartsWith("//") ? "https:" + cover : cover);
    }
}
