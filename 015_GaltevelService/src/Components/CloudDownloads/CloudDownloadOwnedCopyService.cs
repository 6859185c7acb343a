/*
 * Keeps a program-owned copy of each cloud download in step with its HTTP download job. Every read
 * mirrors the job's state onto the download task. While the copy is pending, a finished job
 * decides it: success copies the first file and records its length and SHA-256, while failure or
 * stop marks the copy failed. Retry is allowed only for a failed copy: it clears the registry's
 * user-stopped flag, rechecks or resumes the job, and sets the copy back to pending for the next
 * read.
 */
using System.Security.Cryptography;
using Galtevel.Infrastructures.Components.App;
using Galtevel.Modules.HttpDownloads.Abstractions;
using Galtevel.Modules.HttpDownloads.Models;
using Galtevel.RenviRix.Business;
using Galtevel.RenviRix.Business.Components.Downloader.Models.Db;
using Galtevel.Service.Components.Downloader;
using Microsoft.EntityFrameworkCore;

namespace Galtevel.Service.Components.CloudDownloads;

/// <summary>
/// The copy of a cloud download the program owns, under "downloads/owned/{taskId}" in the data
/// directory. Each read brings the task up to its HTTP download: a completed download is copied
/// (length and SHA-256 recorded), a failed or stopped one fails the copy until it is retried.
/// </summary>
public sealed class CloudDownloadOwnedCopyService(GaltevelDbContext db, IHttpDownloadManager downloads,
    IDownloadTaskRegistry registry, AppService app)
{
    public async Task<CloudDownloadOwnedCopyView> GetAsync(int taskId, CancellationToken ct)
    {
        // Every read also syncs and saves, so a GET may perform the copy.
        var (operation, task) = await LoadAsync(taskId, ct);
        await SyncAsync(operation, task, ct);
        return View(operation, task);
    }

    /// <summary>Continues the download of a failed copy (downloads a completed one again) and copies it anew.</summary>
    public async Task<CloudDownloadOwnedCopyView> RetryAsync(int taskId, CancellationToken ct)
    {
        var (operation, task) = await LoadAsync(taskId, ct);
        var job = await SyncAsync(operation, task, ct);
        // The check comes after the sync, so a job that has only just failed counts as failed
        // here.
        if (operation.OwnedCopyStatus != CloudDownloadOwnedCopyStatus.Failed)
            throw new InvalidOperationException("Only a failed owned copy can be retried.");
        // The user-stopped flag on the "http:{id}" binding is cleared before the job is restarted.
        await registry.SetUserStoppedAsync($"http:{job.Id}", false, ct);
        // A completed job is rechecked rather than downloaded again. Any other job is resumed.
        job = job.Status == HttpDownloadStatus.Completed
            ? await downloads.RecheckAsync(job.Id, ct)
            : await downloads.ResumeAsync(job.Id, ct);
        Apply(task, job!);
        // Pending lets the next read copy the file again once the job finishes.
        operation.OwnedCopyStatus = CloudDownloadOwnedCopyStatus.Pending;
        operation.OwnedCopyError = null;
        operation.OwnedCopyUpdatedAt = DateTime.UtcNow;
        await db.SaveChangesAsync(ct);
        return View(operation, task);
    }

    private async Task<(CloudDownloadOperationDbModel, DownloadTaskDbModel)> LoadAsync(int taskId, CancellationToken ct)
    {
        // The operation is found by download task id. The task itself is then fetched with
        // FirstAsync, which throws if it is missing.
        var operation = await db.CloudDownloadOperations.FirstOrDefaultAsync(o => o.DownloadTaskId == taskId, ct) ??
                        throw new KeyNotFoundException("The cloud download task does not exist.");
        return (operation, await db.DownloadTasks.FirstAsync(t => t.Id == taskId, ct));
    }

    private async Task<HttpDownloadJob> SyncAsync(CloudDownloadOperationDbModel operation, DownloadTaskDbModel task,
        CancellationToken ct)
    {
        var job = await downloads.GetAsync(operation.DownloadId, ct) ??
                  throw new KeyNotFoundException("The download of this task no longer exists.");
        // The task's status and timestamps are overwritten from the job on every sync.
        Apply(task, job);
        // Only a pending copy changes. A Ready or Failed copy stays as it is until retried.
        if (operation.OwnedCopyStatus == CloudDownloadOwnedCopyStatus.Pending &&
            job.Status is HttpDownloadStatus.Completed or HttpDownloadStatus.Failed or HttpDownloadStatus.Stopped)
        {
            operation.OwnedCopyUpdatedAt = DateTime.UtcNow;
            // Failed is set first and only replaced once the copy succeeds, so a copy error leaves
            // the copy Failed.
            operation.OwnedCopyStatus = CloudDownloadOwnedCopyStatus.Failed;
            operation.OwnedCopyError = job.Error ?? "The download was stopped.";
            if (job.Status == HttpDownloadStatus.Completed)
            {
                try
                {
                    var directory = Directory.CreateDirectory(Path.Combine(app.AppDataDirectory, "downloads", "owned",
                        task.Id.ToString())).FullName;
                    // Only the job's first file is copied, under its own name, overwriting any
                    // earlier copy.
                    var copy = Path.Combine(directory, Path.GetFileName(job.Files[0]));
                    File.Copy(job.Files[0], copy, true);
                    await using var stream = File.OpenRead(copy);
                    // The hash and length are taken from the copy, not from the downloaded file.
                    operation.OwnedCopySha256 = Convert.ToHexString(await SHA256.HashDataAsync(stream, ct));
                    operation.OwnedCopyLength = stream.Length;
                    operation.OwnedCopyPath = copy;
                    operation.OwnedCopyStatus = CloudDownloadOwnedCopyStatus.Ready;
                    operation.OwnedCopyError = null;
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    operation.OwnedCopyError = "The downloaded file could not be copied.";
                }
            }
        }

        // Saves even when nothing changed, so the mirrored task state is always persisted.
        await db.SaveChangesAsync(ct);
        return job;
    }

    private static void Apply(DownloadTaskDbModel task, HttpDownloadJob job)
    {
        // Running and Stopping both map to Downloading. Any status not listed maps to Queued.
        task.Status = job.Status switch
        {
            HttpDownloadStatus.Running or HttpDownloadStatus.Stopping => DownloadTaskStatus.Downloading,
            HttpDownloadStatus.Stopped => DownloadTaskStatus.Stopped,
            HttpDownloadStatus.Completed => DownloadTaskStatus.Completed,
            HttpDownloadStatus.Failed => DownloadTaskStatus.Failed,
            _ => DownloadTaskStatus.Queued
        };
        // A job without an error clears the task's message.
        task.Message = job.Error;
        task.CompletedAt = job.CompletedAt;
        task.UpdatedAt = job.UpdatedAt;
    }

    private static CloudDownloadOwnedCopyView View(CloudDownloadOperationDbModel operation, DownloadTaskDbModel task) =>
        new(task.Id, operation.Link, operation.OwnedCopyStatus.ToString(), task.Status.ToString(),
            operation.OwnedCopyPath, operation.OwnedCopyLength, operation.OwnedCopySha256, operation.OwnedCopyError,
            operation.OwnedCopyUpdatedAt);
}
