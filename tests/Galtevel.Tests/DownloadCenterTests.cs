/*
 * Exercises the download center against a local FileServer. It covers cloud link preflight and
 * submission, the owned copy each task produces and its retry, resuming a persisted HTTP download
 * after a restart, and the BitTorrent manager without an engine. Post requires an envelope code of
 * 0 before it returns data, and SettledCopy polls the owned copy until it leaves Pending. xUnit
 * builds a new instance per test, so each test gets its own FileServer.
 */
using Galtevel.Modules.Bittorrent.Abstractions;
using Galtevel.Modules.Bittorrent.Models;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Galtevel.Tests;

public sealed class DownloadCenterTests : IDisposable
{
    private readonly FileServer _server = new();

    public void Dispose() => _server.Dispose();

    [Fact]
    public async Task Preflights_submits_copies_and_retries_cloud_downloads()
    {
        using var factory = new GaltevelAppFactory();
        using var client = factory.CreateClient();
        // The third entry is not a URL, so preflight marks it as not takeable.
        string[] links = [_server.Url("a.bin"), _server.Url("b.bin"), "not a link"];
        var items = (await Post(client, "/download-center/cloud/preflight", links))["items"]!;
        Assert.Equal([true, true, false], items.Select(i => i["canTake"]!.Value<bool>()));
        // The length comes from the server's Content-Length, and resumable reflects its
        // Accept-Ranges: bytes.
        Assert.Equal(_server.Files["a.bin"].Length, items[0]!["length"]!.Value<long>());
        Assert.True(items[1]!["resumable"]!.Value<bool>());

        // Missing fails only GETs of b.bin, so b.bin is still submitted and only its download
        // fails.
        _server.Missing = "b.bin";
        var output = Path.Combine(factory.Root, "out");
        var submission = await Post(client, $"/download-center/cloud/tasks?outputDirectory={Uri.EscapeDataString(output)}", links);
        // Only the non-link is refused, leaving tasks for a.bin and b.bin in link order.
        Assert.Single(submission["refused"]!);
        var tasks = submission["tasks"]!.Select(t => t["taskId"]!.Value<int>()).ToArray();

        var a = await SettledCopy(client, tasks[0]);
        Assert.Equal("Ready", a["status"]!.Value<string>());
        Assert.Equal(_server.Files["a.bin"], File.ReadAllBytes(a["path"]!.Value<string>()!));
        // The finished file is also placed in the requested output directory under its original
        // name.
        Assert.Equal(_server.Files["a.bin"], File.ReadAllBytes(Path.Combine(output, "a.bin")));
        var b = await SettledCopy(client, tasks[1]);
        Assert.Equal("Failed", b["status"]!.Value<string>());
        // Retrying a copy that is already Ready is refused with code 400.
        Assert.Equal(400, (await client.PostJson($"/download-center/cloud/{tasks[0]}/owned-copy/retry"))["code"]!.Value<int>());

        _server.Missing = null;
        // Retrying a failed copy puts it back to Pending before it is downloaded again.
        Assert.Equal("Pending", (await Post(client, $"/download-center/cloud/{tasks[1]}/owned-copy/retry", null))["status"]!.Value<string>());
        b = await SettledCopy(client, tasks[1]);
        Assert.Equal("Ready", b["status"]!.Value<string>());
        Assert.Equal(_server.Files["b.bin"], File.ReadAllBytes(b["path"]!.Value<string>()!));
    }

    [Fact]
    public async Task Resumes_a_persisted_http_download_after_a_restart()
    {
        // Both factories share this folder, so the second one sees the task the first one
        // persisted.
        using var root = new TempRoot();
        _server.Stall = true;
        int taskId;
        using (var first = new GaltevelAppFactory(root.Folder))
        using (var client = first.CreateClient())
        {
            var submission = await Post(client, "/download-center/cloud/tasks", new[] { _server.Url("a.bin") });
            taskId = submission["tasks"]![0]!["taskId"]!.Value<int>();
            // Waits until half of a.bin has been sent; disposing the first factory then abandons
            // the transfer mid-file.
            await _server.Stalled.Task.WaitAsync(TimeSpan.FromSeconds(30));
        }

        // Stall is cleared before restarting, so the resumed ranged GET receives the rest of the
        // file.
        _server.Stall = false;
        using var second = new GaltevelAppFactory(root.Folder);
        using var again = second.CreateClient();
        var copy = await SettledCopy(again, taskId);
        Assert.Equal("Ready", copy["status"]!.Value<string>());
        Assert.Equal(_server.Files["a.bin"], File.ReadAllBytes(copy["path"]!.Value<string>()!));
    }

    [Fact]
    public async Task Bt_manager_completes_a_torrent_job_and_reports_a_failed_one()
    {
        using var factory = new GaltevelAppFactory();
        var bt = factory.Services.GetRequiredService<IBtDownloadManager>();
        var output = Directory.CreateDirectory(Path.Combine(factory.Root, "bt")).FullName;
        File.WriteAllText(Path.Combine(output, "a.bin"), "hello");
        // The bencoded metadata names a.bin with length 5, which the "hello" file already written
        // there satisfies.
        var present = await bt.EnsureQueuedAsync(new BtDownloadRequest
            { Metadata = "d4:infod6:lengthi5e4:name5:a.binee"u8.ToArray(), OutputDirectory = output });
        Assert.Equal([Path.Combine(output, "a.bin")], (await bt.WaitForCompletionAsync(present.Id)).Files);

        var absent = await bt.EnsureQueuedAsync(new BtDownloadRequest
            { Metadata = "d4:infod6:lengthi5e4:name5:b.binee"u8.ToArray(), OutputDirectory = output });
        // b.bin does not exist and there is no engine to fetch it, so waiting throws with the
        // job's error.
        var failed = await Assert.ThrowsAsync<BtDownloadJobException>(() => bt.WaitForCompletionAsync(absent.Id));
        Assert.Contains("no BitTorrent engine", failed.Job.Error);
    }

    private static async Task<JToken> Post(HttpClient client, string url, string[]? links)
    {
        // With null links the request carries no links object at all.
        var body = await client.PostJson(url, links == null ? null : new { links });
        Assert.True(body["code"]!.Value<int>() == 0, body.ToString());
        return body["data"]!;
    }

    /// <summary>
    /// TestHelpers.Eventually repeats the read until it returns a non-null copy and fails with this
    /// message otherwise.
    /// </summary>
    private static Task<JToken> SettledCopy(HttpClient client, int taskId) => TestHelpers.Eventually(async () =>
    {
        var copy = (await client.GetJson($"/download-center/cloud/{taskId}/owned-copy"))["data"]!;
        return copy["status"]!.Value<string>() != "Pending" ? copy : null;
    }, "The owned copy did not settle.");

    /// <summary>
    /// Serves a.bin and b.bin with ranges. Missing answers 404 to GETs of that file; Stall sends half
    /// of a file and then holds the connection until the client goes away or Stall is cleared.
    /// </summary>
    private sealed class FileServer : IDisposable
    {
        private readonly LoopbackServer _server;

        public FileServer() => _server = new LoopbackServer(app => app.Run(ServeAsync));

        /// <summary>
        /// The bytes follow fixed patterns (i*7 and i*13, truncated to a byte), so a byte-for-byte
        /// comparison catches a misplaced or missing range.
        /// </summary>
        public Dictionary<string, byte[]> Files { get; } = new()
        {
            ["a.bin"] = Enumerable.Range(0, 300_000).Select(i => (byte) (i * 7)).ToArray(),
            ["b.bin"] = Enumerable.Range(0, 200_000).Select(i => (byte) (i * 13)).ToArray()
        };

        /// <summary>
        /// Marked volatile because request threads read these while the test thread sets them.
        /// </summary>
        public volatile string? Missing;
        public volatile bool Stall;
        public TaskCompletionSource Stalled { get; } = new();

        public string Url(string name) => $"{_server.Origin}/{name}";

        public void Dispose() => _server.Dispose();

        private async Task ServeAsync(HttpContext context)
        {
            var (request, response) = (context.Request, context.Response);
            var name = request.Path.Value!.TrimStart('/');
            var get = HttpMethods.IsGet(request.Method);
            // An unknown name always gets 404, while Missing affects only GETs, so a HEAD still
            // sees the file's headers.
            if (!Files.TryGetValue(name, out var bytes) || (get && Missing == name))
            {
                response.StatusCode = 404;
                return;
            }

            response.Headers.AcceptRanges = "bytes";
            var range = request.Headers.Range.ToString();
            // Handles only the open-ended form: "bytes=150000-" drops its six-character prefix and
            // trailing dash to give 150000.
            var from = range.Length > 0 ? int.Parse(range[6..].TrimEnd('-')) : 0;
            // A range starting at 0 is answered as a plain 200 with the whole file.
            if (from > 0)
            {
                response.StatusCode = 206;
                response.Headers.ContentRange = $"bytes {from}-{bytes.Length - 1}/{bytes.Length}";
            }

            // The length is the remainder; for a.bin from 150000 it is 150000 bytes.
            response.ContentLength = bytes.Length - from;
            // A HEAD stops after the headers.
            if (!get) return;
            if (Stall)
            {
                // Sends half of the remainder, so a fresh GET of a.bin gets 150000 bytes before
                // holding.
                await response.Body.WriteAsync(bytes.AsMemory(from, (bytes.Length - from) / 2));
                await response.Body.FlushAsync();
                Stalled.TrySetResult();
                while (Stall && !context.RequestAborted.IsCancellationRequested) await Task.Delay(50);
                // Aborting makes the client see a broken transfer rather than a short body that
                // looks complete.
                context.Abort();
                return;
            }

            await response.Body.WriteAsync(bytes.AsMemory(from));
        }
    }
}
