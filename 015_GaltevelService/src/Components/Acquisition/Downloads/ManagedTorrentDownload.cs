/*
 * Runs one BitTorrent download for an acquisition work item through the shared BT download manager
 * and returns the output directory and file list once it finishes. The source can be raw torrent
 * metadata, a magnet URI or a torrent URL, and the first one present is hashed into a fingerprint
 * that, together with the workflow scope, forms the request key. After queuing, the job is bound
 * to the download-task registry if one exists, then resumed or rechecked as its status needs.
 * Progress is forwarded to the step context while a linked deadline enforces the timeout.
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
using Galtevel.Modules.Bittorrent.Abstractions;
using Galtevel.Modules.Bittorrent.Models;
using Galtevel.Modules.Downloader.Abstractions;
using Galtevel.Modules.Downloader.Models;
using Galtevel.Service.Components.Downloader;
using Microsoft.Extensions.DependencyInjection;

namespace Galtevel.Service.Components.Acquisition.Downloads;

internal static class ManagedTorrentDownload
{
    public static async Task<TorrentDownloadResult> DownloadAsync(
        AcquisitionStepContext ctx,
        Galtevel.Modules.Acquisition.Abstractions.Models.Domain.AcquisitionWorkItem item,
        TimeSpan timeout,
        CancellationToken ct,
        string? magnetUri = null,
        byte[]? metadata = null,
        string? torrentUrl = null)
    {
        // Zero and negative timeouts are rejected; exactly 30 days is still allowed.
        if (timeout <= TimeSpan.Zero || timeout > TimeSpan.FromDays(30))
            throw new ArgumentOutOfRangeException(nameof(timeout), "The download timeout must be between zero and 30 days.");
        ct.ThrowIfCancellationRequested();

        var manager = ctx.ServiceProvider.GetRequiredService<IBtDownloadManager>();
        // Metadata bytes are preferred. Otherwise the magnet or URL text is hashed with a
        // "magnet:" or "url:" prefix, so a magnet and a URL with identical text get different
        // fingerprints.
        var fallbackIdentity = metadata ?? Encoding.UTF8.GetBytes(
            magnetUri is not null ? "magnet:" + magnetUri : "url:" + torrentUrl);
        var fingerprint = Convert.ToHexString(SHA256.HashData(fallbackIdentity));
        // Uses the same scope rule as the HTTP download: the run id, or "working-" plus the hash
        // of the full working-directory path.
        var workflowScopeIdentity = ctx.WorkflowRunId?.ToString(CultureInfo.InvariantCulture)
                                    ?? "working-" + Convert.ToHexString(
                                        SHA256.HashData(Encoding.UTF8.GetBytes(Path.GetFullPath(ctx.WorkingDirectory))));
        var request = new BtDownloadRequest
        {
            Name = string.IsNullOrWhiteSpace(item.Title) ? item.WorkingName : item.Title,
            MagnetUri = magnetUri,
            Metadata = metadata,
            TorrentUrl = torrentUrl,
            OutputDirectory = Path.Combine(Path.GetFullPath(ctx.WorkingDirectory), "torrent-data"),
            Timeout = timeout,
            IdempotencyKey = $"workflow:{workflowScopeIdentity}:{fingerprint}",
            SourceKind = "workflow",
            SourceId = workflowScopeIdentity,
            WorkflowRunId = ctx.WorkflowRunId,
            WorkflowDefinitionId = ctx.WorkflowDefinitionId,
            DownloadResultId = PositiveVariable(item, "downloadResultId"),
            DownloadTaskId = PositiveVariable(item, "downloadTaskId")
        };

        // Cancelled by either the caller's token or the timeout; ct is checked in the catch to
        // tell which one fired.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        deadline.CancelAfter(timeout);
        BtDownloadJob? job = null;
        var waiting = false;
        try
        {
            job = await manager.EnsureQueuedAsync(request, deadline.Token);
            // The registry is optional and is resolved only after queuing succeeds; without it,
            // binding and flag clearing are skipped.
            var registry = ctx.ServiceProvider.GetService<IDownloadTaskRegistry>();
            if (registry is not null)
                await registry.EnsureBindingAsync(DownloadCenterBindings.For(job), deadline.Token);
            // A job caught mid-stop is first driven to a settled state so the status checks below
            // see Stopped.
            if (job.Status == BtDownloadStatus.Stopping)
                job = await manager.StopAsync(job.Id, deadline.Token);
            if (job.Status is BtDownloadStatus.Queued or BtDownloadStatus.Stopped)
            {
                if (registry is not null)
                    await registry.SetUserStoppedAsync($"bt:{job.Id}", false, deadline.Token);
                job = await manager.ResumeAsync(job.Id, deadline.Token);
            }
            else if (job.Status == BtDownloadStatus.Completed &&
                     (job.Files.Count == 0 || job.Files.Any(path => !File.Exists(path))))
            {
                // A Completed job with no files, or with any file missing on disk, is rechecked
                // instead of being returned as done.
                if (registry is not null)
                    await registry.SetUserStoppedAsync($"bt:{job.Id}", false, deadline.Token);
                job = await manager.RecheckAsync(job.Id, deadline.Token);
            }

            // Once set, a timeout or cancellation no longer stops the job; only other exceptions
            // do.
            waiting = true;
            var terminal = await manager.WaitForCompletionAsync(
                job.Id,
                state => ctx.ReportProgress(state.Percentage,
                    state.SpeedBytesPerSecond is { } speed
                        ? $"{state.Stage} · {state.CompletedBytes:N0} / {state.TotalBytes:N0} bytes · {speed:N0} B/s"
                        : state.Stage),
                stopOnCancellation: false,
                deadline.Token);
            // The output directory and files come from the finished job, not from the request.
            return new TorrentDownloadResult(terminal.OutputDirectory, terminal.Files);
        }
        catch (OperationCanceledException) when (deadline.IsCancellationRequested)
        {
            // The job is stopped only if it failed before the wait. Caller cancellation rethrows;
            // otherwise the timeout surfaces as a TimeoutException, where 90 minutes prints as
            // "90".
            if (!waiting && job is not null)
                await manager.StopAsync(job.Id, CancellationToken.None);
            if (ct.IsCancellationRequested)
                throw;
            throw new TimeoutException($"The BT download did not finish within {timeout.TotalMinutes:0.##} minutes.");
        }
        catch
        {
            // Any other failure stops the job, even mid-wait, using an uncancellable token.
            if (job is not null)
                await manager.StopAsync(job.Id, CancellationToken.None);
            throw;
        }
    }

    private static int? PositiveVariable(Galtevel.Modules.Acquisition.Abstractions.Models.Domain.AcquisitionWorkItem item, string name)
    {
        // Returns only strictly positive plain digit strings: "5" gives 5, while "+5", "0" or a
        // missing variable give null.
        return item.Variables.TryGetValue(name, out var raw) &&
               int.TryParse(raw, NumberStyles.None, CultureInfo.InvariantCulture, out var value) &&
               value > 0
            ? value
            : null;
    }
}
