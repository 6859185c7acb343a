/*
 * DownloadAsync maps a simple percentage-and-bytes callback onto DownloadWithProgressAsync. That
 * method adds the request timeout and hands over to TransferAsync, whose loop keeps the target
 * path, the bytes written, the expected total and an exists flag across attempts. The bytes
 * written decide whether a retry resumes, and the exists flag stops a retry from overwriting a
 * file. Progress is reported at most every 250 ms, and the rate is capped by delaying reads.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using Galtevel.Abstractions.Components.FileSystem;
using Galtevel.Modules.Downloader.Abstractions;
using Galtevel.Modules.Downloader.Models;
using Microsoft.Extensions.Options;

namespace Galtevel.Modules.Downloader.Components;

/// <summary>
/// Downloads over one connection of the named HttpClient into a ".part" file next to the target,
/// which is moved into place once the whole body arrived. A broken transfer is continued with a
/// Range request from the bytes already written, up to MaxRetries times (a server that ignores the
/// range sends the whole body again). ParallelConnections is not used: every file takes one
/// connection.
/// </summary>
public sealed class HttpDownloader(IHttpClientFactory clients) : IHttpDownloader
{
    public Task<string> DownloadAsync(HttpDownloadRequest request, Func<int, long, Task>? progress,
        CancellationToken ct) =>
        DownloadWithProgressAsync(request,
            progress == null ? null : p => progress(p.Percentage ?? 0, p.CompletedBytes), ct);

    public async Task<string> DownloadWithProgressAsync(HttpDownloadRequest request,
        Func<HttpTransferProgress, Task>? progress, CancellationToken ct)
    {
        // The linked source cancels on either the caller's token or the timeout. An infinite
        // timeout sets no deadline.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        if (request.Timeout != Timeout.InfiniteTimeSpan)
            deadline.CancelAfter(request.Timeout);
        try
        {
            return await TransferAsync(request, progress, deadline.Token);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            throw new TimeoutException("The HTTP download timed out.");
        }
    }

    private async Task<string> TransferAsync(HttpDownloadRequest request, Func<HttpTransferProgress, Task>? progress,
        CancellationToken ct)
    {
        // When HttpClientName is null, the factory's default client is used.
        var client = clients.CreateClient(request.HttpClientName ?? Options.DefaultName);
        Directory.CreateDirectory(request.OutputDirectory);
        string? target = null;
        long done = 0;
        long? total = null;
        var exists = false;
        // The loop ends either at break on success or when an exception fails the catch filter
        // below.
        for (var attempt = 0;; attempt++)
        {
            try
            {
                using var message = new HttpRequestMessage(HttpMethod.Get, request.Url);
                // done is above zero only after an earlier attempt wrote bytes, so the first
                // request never asks for a range.
                if (done > 0)
                    message.Headers.Range = new RangeHeaderValue(done, null);
                using var response = await client.SendAsync(message, HttpCompletionOption.ResponseHeadersRead, ct);
                response.EnsureSuccessStatusCode();
                // Any response other than 206 carries the whole body, so the count restarts at 0
                // and FileMode.Create below truncates the .part file.
                if (response.StatusCode != HttpStatusCode.PartialContent)
                    done = 0;
                // The file name comes from the first successful response only, and the existence
                // check runs just that once.
                if (target == null)
                {
                    target = Path.Combine(request.OutputDirectory, FileName(request, response));
                    exists = !request.AllowOverwrite && File.Exists(target);
                    if (exists)
                        throw new IOException("The output file already exists.");
                }

                // A missing Content-Length leaves total null. For example, resuming at 1,000 bytes
                // with a 206 of length 4,000 gives a total of 5,000.
                total = response.Content.Headers.ContentLength + done;
                await using var source = await response.Content.ReadAsStreamAsync(ct);
                await using (var file = new FileStream(target + ".part", done > 0 ? FileMode.Append : FileMode.Create,
                                 FileAccess.Write, FileShare.None))
                {
                    var buffer = new byte[81920];
                    var clock = Stopwatch.StartNew();
                    var reported = TimeSpan.Zero;
                    long session = 0;
                    int read;
                    while ((read = await source.ReadAsync(buffer, ct)) > 0)
                    {
                        await file.WriteAsync(buffer.AsMemory(0, read), ct);
                        done += read;
                        session += read;
                        // The bytes of this attempt divided by the byte rate give the time they
                        // should have taken. For example, 1,000,000 bytes at 500,000 B/s should
                        // take 2 s, so at 1.2 s elapsed the loop waits 0.8 s.
                        if (request.MaximumBytesPerSecond > 0 &&
                            TimeSpan.FromSeconds((double)session / request.MaximumBytesPerSecond) - clock.Elapsed is
                                { } ahead && ahead > TimeSpan.Zero)
                            await Task.Delay(ahead, ct);
                        // reported starts at zero, so the first report comes after 250 ms of
                        // transfer.
                        if (progress != null && clock.Elapsed - reported >= TimeSpan.FromMilliseconds(250))
                        {
                            reported = clock.Elapsed;
                            // When total is null or 0 the percentage is null; otherwise 2,500 of
                            // 5,000 bytes gives 50. Speed counts only this attempt's bytes, and
                            // the 1 ms floor keeps the division from being by zero.
                            await progress(new HttpTransferProgress("Downloading",
                                total > 0 ? (int)(done * 100 / total.Value) : null, done, total,
                                (long)(session / Math.Max(clock.Elapsed.TotalSeconds, 0.001))));
                        }
                    }
                }

                // A body shorter than expected throws IOException, which the filter below may
                // retry, resuming from done.
                if (total != null && done != total)
                    throw new IOException("The HTTP transfer ended before the whole file arrived.");
                break;
            }
            catch (Exception ex) when (attempt < request.MaxRetries && !ct.IsCancellationRequested && !exists &&
                                       ex is IOException or HttpRequestException {StatusCode: null or >= HttpStatusCode.InternalServerError})
            {
                // The filter retries IOException and HttpRequestException without a status or with
                // a 5xx status, so 4xx responses fail at once; a MaxRetries of 0 allows no retry.
                // The waits grow 1, 2, 3, 4, 5 s and then stay at 5 s.
                await Task.Delay(TimeSpan.FromSeconds(Math.Min(attempt + 1, 5)), ct);
            }
        }

        // target is set at this point, because break is reached only after it was assigned.
        File.Move(target + ".part", target, request.AllowOverwrite);
        return target;
    }

    /// <summary>The request's name, else the response's Content-Disposition name, else the URL's last segment.</summary>
    private static string FileName(HttpDownloadRequest request, HttpResponseMessage response)
    {
        // FileNameStar is the decoded filename* parameter, and it takes precedence over the quoted
        // filename.
        var name = request.FileName ?? response.Content.Headers.ContentDisposition?.FileNameStar ??
            response.Content.Headers.ContentDisposition?.FileName?.Trim('"') ??
            Uri.UnescapeDataString(Path.GetFileName(new Uri(request.Url).AbsolutePath));
        // Path.GetFileName keeps only the last segment, dropping any directory part that the
        // header or URL carries.
        name = FileNameSanitizer.Sanitize(Path.GetFileName(name));
        // A blank result becomes "download".
        return string.IsNullOrWhiteSpace(name) ? "download" : name;
    }
}
