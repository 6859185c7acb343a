using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Galtevel.Service.Components.CloudDownloads.WebProviders;

/// <summary>
/// The handler of the GoFile metadata client: GoFile's API (accounts and contents) and the site's
/// config script that carries the website token, nothing else.
/// </summary>
public static class GoFileMetadataHttp
{
    public const string ClientName = "Galtevel.SourceAvailability.GoFile";
    public const string Api = "https://api.gofile.io/";

    public static HttpMessageHandler Create(IWebProxy proxy) =>
        ProxyAwarePublicHttpHandler.ForFixedMetadataEndpoints(proxy, uri =>
            uri.Scheme == Uri.UriSchemeHttps && uri.IsDefaultPort && uri.UserInfo.Length == 0 &&
            (uri.IdnHost == "api.gofile.io" &&
             (uri.AbsolutePath == "/accounts" || uri.AbsolutePath.StartsWith("/contents/", StringComparison.Ordinal)) ||
             uri.IdnHost == "gofile.io" && uri.AbsolutePath == GoFileWebsiteToken.ConfigPath));

    /// <summary>The data of an API answer whose status is ok; otherwise null and the status.</summary>
    public static async Task<(JsonElement? Data, string Status)> ReadAsync(HttpResponseMessage response,
        CancellationToken ct)
    {
        var body = await response.Content.ReadFromJsonAsync<JsonElement>(ct);
        var status = body.GetProperty("status").GetString() ?? "";
        return (status == "ok" ? body.GetProperty("data") : null, status);
    }
}

/// <summary>The token of an anonymous GoFile account, created once and kept while the program runs.</summary>
public sealed class GoFileAnonymousSession(IHttpClientFactory clients)
{
    private readonly SemaphoreSlim _gate = new(1, 1);
    private string? _token;

    public async Task<string> GetTokenAsync(CancellationToken ct)
    {
        await _gate.WaitAsync(ct);
        try
        {
            if (_token != null) return _token;
            using var response = await clients.CreateClient(GoFileMetadataHttp.ClientName)
                .PostAsync(GoFileMetadataHttp.Api + "accounts", null, ct);
            var (data, status) = await GoFileMetadataHttp.ReadAsync(response, ct);
            return _token = data?.GetProperty("token").GetString() ??
                            throw new HttpRequestException($"GoFile did not open an account ({status}).");
        }
        finally
        {
            _gate.Release();
        }
    }
}

/// <summary>The website token GoFile's API asks of anonymous readers.</summary>
public interface IGoFileWebsiteToken
{
    Task<string> GetAsync(CancellationToken ct);
}

/// <summary>Reads the website token from the site's config script once and keeps it while the program runs.</summary>
public sealed class GoFileWebsiteToken(IHttpClientFactory clients) : IGoFileWebsiteToken
{
    public const string ConfigPath = "/dist/js/config.js";
    private string? _token;

    public async Task<string> GetAsync(CancellationToken ct)
    {
        if (_token != null) return _token;
        var script = await clients.CreateClient(GoFileMetadataHttp.ClientName)
            .GetStringAsync("https://gofile.io" + ConfigPath, ct);
        var match = Regex.Match(script, @"\.wt\s*=\s*""([^""]+)""");
        return _token = match.Success
            ? match.Groups[1].Value
            : throw new HttpRequestException("GoFile's config script carries no website token.");
    }
}
