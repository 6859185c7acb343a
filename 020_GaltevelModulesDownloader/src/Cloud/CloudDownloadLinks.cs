namespace Galtevel.Modules.Downloader.Cloud;

/// <summary>How a link can be taken: a plain HTTP(S) download, a magnet link, or not at all.</summary>
public enum CloudDownloadRoute
{
    Invalid = 0,
    Http = 1,
    Magnet = 2
}

/// <summary>Url is the normalized link (no fragment) when Route is not Invalid; Reason says why it is.</summary>
public sealed record CloudDownloadLink(string Link, CloudDownloadRoute Route, string? Url, string? Reason);

public static class CloudDownloadLinks
{
    public static CloudDownloadLink Classify(string? link)
    {
        var text = link?.Trim() ?? string.Empty;
        if (!Uri.TryCreate(text, UriKind.Absolute, out var uri))
            return new(text, CloudDownloadRoute.Invalid, null, "The link is not an absolute URL.");
        if (uri.Scheme == "magnet")
            return new(text, CloudDownloadRoute.Magnet, uri.AbsoluteUri, null);
        if (uri.Scheme is not "http" and not "https" || !string.IsNullOrEmpty(uri.UserInfo))
            return new(text, CloudDownloadRoute.Invalid, null,
                "Only HTTP and HTTPS links without embedded credentials can be downloaded.");
        return new(text, CloudDownloadRoute.Http, new UriBuilder(uri) {Fragment = string.Empty}.Uri.AbsoluteUri, null);
    }
}
