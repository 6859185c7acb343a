/*
 * Runs one HTTP download for an acquisition work item through the shared download manager and
 * waits for it to finish. The request is stamped with a key built from the workflow scope and the
 * URL, so the same run and URL always produce the same key. The job is bound to the download-task
 * registry when one is registered, then resumed or rechecked as its status needs, and progress is
 * forwarded to the step context. A linked token enforces the request timeout.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Galtevel.Modules.Acquisition.Abstractions.Components;
using Galtevel.Modules.Downloader.Abstractions;
using Galtevel.Modules.HttpDownloads.Abstractions;
using Galtevel.Modules.HttpDownloads.Models;
using Galtevel.Service.Components.Downloader;
using Microsoft.Extensions.DependencyInjection;

namespace Galtevel.Service.Components.Acquisition.Downloads;

internal static class ManagedHttpDownload
{
    public static async Task<HttpDownloadJob> DownloadAsync(
        AcquisitionStepContext ctx,
        Galtevel.Modules.Acquisition.Abstractions.Models.Domain.AcquisitionWorkItem item,
        HttpDownloadRequest request,
        CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();

        var manager = ctx.ServiceProvider.GetRequiredService<IHttpDownloadManager>();
        var registry = ctx.ServiceProvider.GetService<IDownloadTaskRegistry>();
        // The run id is used when there is one; otherwise the scope is "working-" plus the SHA-256
        // hex of the full working-directory path. For example, run 42 gives the key "workflow:42:"
        // followed by the URL's hash.
        var workflowScopeIdentity = ctx.WorkflowRunId?.ToString(CultureInfo.InvariantCulture)
                                    ?? "working-" + Hash(Path.GetFullPath(ctx.WorkingDirectory));
        // The name falls back to WorkingName when the title is null or whitespace. Task and result
        // ids are set only from variables holding positive integers.
        request = request with
        {
            Name = string.IsNullOrWhiteSpace(item.Title) ? item.WorkingName : item.Title,
            IdempotencyKey = $"workflow:{workflowScopeIdentity}:{Hash(request.Url)}",
            SourceKind = "workflow",
            SourceId = workflowScopeIdentity,
            WorkflowRunId = ctx.WorkflowRunId,
            WorkflowDefinitionId = ctx.WorkflowDefinitionId,
            DownloadTaskId = PositiveVariable(item, "downloadTaskId"),
            DownloadResultId = PositiveVariable(item, "downloadResultId")
        };

        // deadline fires on caller cancellation or on timeout, so the catch below must check ct to
        // tell the two apart.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        deadline.CancelAfter(request.Timeout);
        HttpDownloadJob? job = null;
        var waiting = false;
        try
        {
            job = await manager.EnsureQueuedAsync(request, deadline.Token);
            if (registry is not null)
                await registry.EnsureBindingAsync(DownloadCenterBindings.For(job), deadline.Token);
            // A job that is in the middle of stopping is first driven to a settled state, so the
            // checks below see Stopped rather than Stopping.
            if (job.Status == HttpDownloadStatus.Stopping)
                job = await manager.StopAsync(job.Id, deadline.Token);
            if (job.Status is HttpDownloadStatus.Queued or HttpDownloadStatus.Stopped)
            {
                // The registry's user-stopped flag, keyed "http:" plus the job id, is cleared
                // before resuming so the job is not treated as stopped by the user.
                if (registry is not null)
                    await registry.SetUserStoppedAsync($"http:{job.Id}", false, deadline.Token);
                job = await manager.ResumeAsync(job.Id, deadline.Token);
            }
            else if (job.Status == HttpDownloadStatus.Completed &&
                     (job.Files.Count == 0 || job.Files.Any(path => !File.Exists(path))))
            {
                // A job marked Completed with no files, or with any file missing from disk, is
                // rechecked rather than trusted.
                if (registry is not null)
                    await registry.SetUserStoppedAsync($"http:{job.Id}", false, deadline.Token);
                job = await manager.RecheckAsync(job.Id, deadline.Token);
            }

            // From here on, a timeout or cancellation leaves the job running: the wait does not
            // stop it, and the deadline catch skips StopAsync.
            waiting = true;
            return await manager.WaitForCompletionAsync(
                job.Id,
                state => ctx.ReportProgress(
                    state.Percentage ?? 0,
                    state.SpeedBytesPerSecond is { } speed
                        ? $"{state.Stage} · {state.CompletedBytes:N0} / {state.TotalBytes:N0} bytes · {speed:N0} B/s"
                        : state.Stage),
                stopOnCancellation: false,
                deadline.Token);
        }
        catch (OperationCanceledException) when (deadline.IsCancellationRequested)
        {
            // The job is stopped only if the wait was never reached. A caller cancellation
            // rethrows as is; a pure timeout becomes a TimeoutException, where a 2.5-minute
            // timeout prints as "2.5".
            if (!waiting && job is not null)
                await manager.StopAsync(job.Id, CancellationToken.None);
            if (ct.IsCancellationRequested)
                throw;
            throw new TimeoutException($"The HTTP download did not finish within {request.Timeout.TotalMinutes:0.##} minutes.");
        }
        catch
        {
            // Any other failure stops the job, even during the wait. CancellationToken.None keeps
            // the stop call itself from being cancelled.
            if (job is not null)
                await manager.StopAsync(job.Id, CancellationToken.None);
            throw;
        }
    }

    /// <summary>
    /// Produces the uppercase 64-character hex SHA-256 of the UTF-8 bytes.
    /// </summary>
    private static string Hash(string value) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value)));

    private static int? PositiveVariable(Galtevel.Modules.Acquisition.Abstractions.Models.Domain.AcquisitionWorkItem item, string name)
    {
        // NumberStyles.None rejects signs, spaces and separators, so "12" gives 12, while "-3", "
        // 7", "0" or a missing variable give null.
        return item.Variables.TryGetValue(name, out var raw) &&
               int.TryParse(raw, NumberStyles.None, CultureInfo.InvariantCulture, out var value) &&
               value > 0
            ? value
            : null;
    }
}
