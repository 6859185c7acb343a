/*
 * Defines a torrent download that reports progress through an awaited callback, stops on the token
 * and returns a result.
 */
using Galtevel.Modules.Downloader.Models;

namespace Galtevel.Modules.Downloader.Abstractions;

public interface ITorrentDownloader
{
    Task<TorrentDownloadResult> DownloadAsync(TorrentDownloadRequest request,
        Func<TorrentDownloadProgress, Task> progress, CancellationToken ct);
}
