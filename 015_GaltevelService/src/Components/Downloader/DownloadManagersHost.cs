using Galtevel.Modules.Bittorrent.Abstractions;
using Galtevel.Modules.HttpDownloads.Abstractions;
using Microsoft.Extensions.Hosting;

namespace Galtevel.Service.Components.Downloader;

/// <summary>
/// Starts the HTTP and BitTorrent download managers with the program (they resume the jobs kept in
/// the data directory) and shuts them down with it.
/// </summary>
public sealed class DownloadManagersHost(IHttpDownloadManager http, IBtDownloadManager bt) : IHostedService
{
    public async Task StartAsync(CancellationToken ct)
    {
        await http.InitializeAsync(ct);
        await bt.InitializeAsync(ct);
    }

    public Task StopAsync(CancellationToken ct) => Task.WhenAll(http.ShutdownAsync(ct), bt.ShutdownAsync(ct));
}
