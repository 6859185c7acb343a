using Galtevel.Modules.Bittorrent.Models;
using Galtevel.Modules.HttpDownloads.Models;

namespace Galtevel.Service.Components.Downloader;

/// <summary>
/// Ties a managed download job to a download-center task: ManagedDownloadId is "http:{id}" or
/// "bt:{id}", and DownloadTaskId the job's own task when it has one.
/// </summary>
public sealed record DownloadCenterBinding(string ManagedDownloadId, string Name, string OutputDirectory,
    int? DownloadTaskId);

public static class DownloadCenterBindings
{
    public static DownloadCenterBinding For(HttpDownloadJob job) =>
        new($"http:{job.Id}", job.Name, job.OutputDirectory, job.DownloadTaskId);

    public static DownloadCenterBinding For(BtDownloadJob job) =>
        new($"bt:{job.Id}", job.Name, job.OutputDirectory, job.DownloadTaskId);
}
