using Galtevel.Modules.Downloader.Models;

namespace Galtevel.Modules.Downloader.Abstractions;

public interface IHttpDownloader
{
    /// <summary>Downloads one file and returns its full path.</summary>
    Task<string> DownloadWithProgressAsync(HttpDownloadRequest request, Func<HttpTransferProgress, Task>? progress,
        CancellationToken ct);

    /// <summary>The same, reporting the percentage (0 while unknown) and the bytes done so far.</summary>
    Task<string> DownloadAsync(HttpDownloadRequest request, Func<int, long, Task>? progress, CancellationToken ct);
}
