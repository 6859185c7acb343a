/*
 * Checks submitted links and turns each one it can take into a download task. A preflight
 * classifies every link, refuses invalid, magnet and repeated links, and sends a HEAD request for
 * the rest. Submission runs the preflight again, then for each accepted link saves a task, queues
 * an HTTP download under an idempotency key tied to the task id, binds it in the registry, and
 * adds a cloud download operation whose owned copy starts as pending.
 */
using Galtevel.Infrastructures.Components.App;
using Galtevel.Modules.Downloader.Cloud;
using Galtevel.Modules.HttpDownloads.Abstractions;
using Galtevel.Modules.HttpDownloads.Models;
using Galtevel.RenviRix.Business;
using Galtevel.RenviRix.Business.Components.Downloader.Models.Db;
using Galtevel.Service.Components.Downloader;

namespace Galtevel.Service.Components.DownloadIntents;

/// <summary>
/// The cloud download center's intake: checks links and turns the ones it can take into download
/// tasks carried out by the HTTP download manager (downloads only: nothing is imported afterwards).
/// </summary>
public sealed class DownloadIntentService(IHttpClientFactory clients, IHttpDownloadManager downloads,
    IDownloadTaskRegistry registry, GaltevelDbContext db, AppService app)
{
    public async Task<DownloadIntentPreflight> PreflightDownloadsOnlyAsync(DownloadIntentRequest input,
        string? outputDirectory, CancellationToken ct)
    {
        // The directory is resolved first, so a relative path throws before any link is checked.
        var directory = OutputDirectory(outputDirectory);
        var items = new List<DownloadIntentPreflightItem>();
        foreach (var link in input.Links)
            items.Add(await CheckAsync(CloudDownloadLinks.Classify(link), items, ct));
        return new DownloadIntentPreflight(directory, items);
    }

    public async Task<DownloadIntentSubmission> SubmitDownloadsOnlyAsync(DownloadIntentRequest input,
        string? outputDirectory, CancellationToken ct)
    {
        // Submission repeats every HEAD request instead of reusing an earlier preflight.
        var preflight = await PreflightDownloadsOnlyAsync(input, outputDirectory, ct);
        var tasks = new List<DownloadIntentTask>();
        foreach (var item in preflight.Items.Where(i => i.CanTake))
        {
            var now = DateTime.UtcNow;
            var task = new DownloadTaskDbModel
            {
                Name = item.FileName ?? item.Url!, Key = item.Url!, Status = DownloadTaskStatus.Queued,
                DownloadPath = preflight.OutputDirectory, CreatedAt = now, UpdatedAt = now
            };
            db.DownloadTasks.Add(task);
            // Saving here gives the task its Id, which the idempotency key and the operation need.
            await db.SaveChangesAsync(ct);
            // The key "download-center:{task.Id}" ties the download to this task.
            var job = await downloads.EnsureQueuedAsync(new HttpDownloadRequest
            {
                Url = item.Url!, OutputDirectory = preflight.OutputDirectory, Name = task.Name,
                IdempotencyKey = $"download-center:{task.Id}", SourceKind = "downloadCenter", DownloadTaskId = task.Id
            }, ct);
            await registry.EnsureBindingAsync(DownloadCenterBindings.For(job), ct);
            // A pending owned copy is later completed or failed by CloudDownloadOwnedCopyService
            // once the download ends.
            db.CloudDownloadOperations.Add(new CloudDownloadOperationDbModel
            {
                DownloadTaskId = task.Id, Link = item.Link, DownloadId = job.Id,
                OutputDirectory = preflight.OutputDirectory, CreatedAt = now,
                OwnedCopyStatus = CloudDownloadOwnedCopyStatus.Pending, OwnedCopyUpdatedAt = now
            });
            await db.SaveChangesAsync(ct);
            tasks.Add(new DownloadIntentTask(item.Link, task.Id, job.Id));
        }

        // Refused items are returned next to the created tasks.
        return new DownloadIntentSubmission(preflight.OutputDirectory, tasks,
            preflight.Items.Where(i => !i.CanTake).ToArray());
    }

    /// <summary>Without a directory the downloads go to "downloads/cloud" in the data directory.</summary>
    private string OutputDirectory(string? outputDirectory)
    {
        if (string.IsNullOrWhiteSpace(outputDirectory))
            return Path.Combine(app.AppDataDirectory, "downloads", "cloud");
        // Relative paths are rejected. The accepted path is normalized and loses its trailing
        // separator.
        if (!Path.IsPathFullyQualified(outputDirectory))
            throw new ArgumentException("Choose an absolute output directory.");
        return Path.TrimEndingDirectorySeparator(Path.GetFullPath(outputDirectory));
    }

    /// <summary>An HTTP(S) link is taken when a HEAD request to it succeeds and it is not listed twice.</summary>
    private async Task<DownloadIntentPreflightItem> CheckAsync(CloudDownloadLink link,
        IReadOnlyList<DownloadIntentPreflightItem> earlier, CancellationToken ct)
    {
        DownloadIntentPreflightItem Refuse(string reason) =>
            new(link.Link, false, link.Route, link.Url, null, null, false, reason);

        if (link.Route == CloudDownloadRoute.Invalid)
            return Refuse(link.Reason!);
        if (link.Route == CloudDownloadRoute.Magnet)
            return Refuse("Magnet links are taken by the BitTorrent downloads, not by the cloud download center.");
        // Only accepted items count, so a later copy of a refused link is still checked. The
        // comparison uses the resolved Url, so two different links that resolve to the same URL
        // also count as a repeat.
        if (earlier.Any(i => i.CanTake && i.Url == link.Url))
            return Refuse("The link is listed more than once.");
        try
        {
            // A server that rejects HEAD gets its link refused, even if a GET would work.
            using var request = new HttpRequestMessage(HttpMethod.Head, link.Url);
            using var response = await clients.CreateClient().SendAsync(request, ct);
            if (!response.IsSuccessStatusCode)
                return Refuse($"The server answered {(int) response.StatusCode}.");
            var headers = response.Content.Headers;
            return new DownloadIntentPreflightItem(link.Link, true, link.Route, link.Url,
                headers.ContentDisposition?.FileName?.Trim('"') ??
                Uri.UnescapeDataString(Path.GetFileName(new Uri(link.Url!).AbsolutePath)),
                headers.ContentLength, response.Headers.AcceptRanges.Contains("bytes"), null);
        }
        catch (HttpRequestException)
        {
            // Only HttpRequestException is turned into a refusal. Other exceptions, such as a
            // timeout, reach the caller.
            return Refuse("The server could not be reached.");
        }
    }
}
