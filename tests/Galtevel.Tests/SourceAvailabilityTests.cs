/*
 * Checks source-availability probing for an acquisition task with three sources: an HTTP source
 * that redirects to a live path, one that gets 404 and carries a manual override, and an ftp
 * source with no probe. The server answers HEAD with 405, so an available result means the probe
 * moved on to another method and followed the redirect. The test probes the task directly, then as
 * a preview batch that is read back and applied, and checks how applying confirms, clears or
 * leaves overrides.
 */
using Galtevel.Modules.Acquisition.Abstractions.Models.Db;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Galtevel.Tests;

public sealed class SourceAvailabilityTests : IDisposable
{
    /// <summary>A server that refuses HEAD, serves /up, sends /old there and answers 404 to anything else.</summary>
    private readonly LoopbackServer _server = new(app => app.Run(context =>
    {
        var path = context.Request.Path.Value;
        context.Response.StatusCode = HttpMethods.IsHead(context.Request.Method) ? 405
            : path == "/up" ? 200 : path == "/old" ? 302 : 404;
        if (path == "/old") context.Response.Headers.Location = "/up";
        return Task.CompletedTask;
    }));

    public void Dispose() => _server.Dispose();

    [Fact]
    public async Task Previews_reads_and_applies_a_batch_of_source_checks()
    {
        using var factory = new GaltevelAppFactory();
        using var client = factory.CreateClient();
        var sources = new JArray(
            new JObject { ["id"] = "a", ["url"] = _server.Origin + "/old", ["kind"] = "http" },
            new JObject { ["id"] = "b", ["url"] = _server.Origin + "/gone", ["manualAvailabilityOverride"] = new JObject
                { ["taskId"] = 1, ["sourceFingerprint"] = "x", ["resolvedSourceFingerprint"] = "x", ["confirmedAt"] = "2026-01-01T00:00:00Z" } },
            new JObject { ["id"] = "c", ["url"] = "ftp://127.0.0.1/a.bin" });
        var id = factory.Db(db =>
        {
            var task = new AcquisitionTaskDbModel { Title = "t", SourceRefsJson = sources.ToString(), CreatedAt = DateTime.UtcNow };
            db.AcquisitionTasks.Add(task);
            db.SaveChanges();
            return task.Id;
        });

        // Statuses in source order: a follows /old to /up, b gets 404, c has a scheme with no
        // probe.
        string[] expected = ["available", "unavailable", "unsupported"];
        var rows = (await Send(client, $"source-availability/acquisitions/{id}"))["data"]!;
        Assert.Equal(expected, rows.Select(r => r["status"]!.Value<string>()));
        Assert.Equal(_server.Origin + "/up", rows[0]!["resolvedUrl"]!.Value<string>());
        Assert.Equal("UnsupportedSourceAvailabilityProbe", rows[2]!["probe"]!.Value<string>());

        // Preview stores a batch, and reading it back by id gives the same row statuses.
        var batch = (await Send(client, "source-availability/acquisitions/preview", new { acquisitionIds = new[] { id } }))["data"]!;
        var read = (await Send(client, $"source-availability/batches/{batch["id"]}"))["data"]!;
        Assert.Equal(expected, read["rows"]!.Select(r => r["status"]!.Value<string>()));

        // Applying by batch id confirms an override for a, clears b's override and leaves c
        // unchanged, one of each.
        var applied = (await Send(client, "source-availability/acquisitions/apply", new { batchId = batch["id"]!.Value<string>() }))["data"]!;
        // A batch id containing a relative path is answered 404.
        Assert.Equal(404, (await Send(client, "source-availability/acquisitions/apply", new { batchId = $"../batches/{batch["id"]}" }))["code"]!.Value<int>());
        Assert.Equal([1, 1, 1], new[] { "confirmed", "cleared", "unchanged" }.Select(k => applied[k]!.Value<int>()));
        rows = (await Send(client, $"source-availability/acquisitions/{id}"))["data"]!;
        // The confirmed override on a belongs to this task and records the row's current source
        // fingerprint.
        Assert.Equal(id, rows[0]!["override"]!["taskId"]!.Value<int>());
        Assert.Equal(rows[0]!["sourceFingerprint"]!.Value<string>(), rows[0]!["override"]!["sourceFingerprint"]!.Value<string>());
        Assert.Equal(JTokenType.Null, rows[1]!["override"]!.Type);
        // Applying stamps appliedAt on the stored batch.
        Assert.NotNull((await Send(client, $"source-availability/batches/{batch["id"]}"))["data"]!["appliedAt"]!.Value<DateTime?>());

        // An empty id list is code 400, and an id with no task behind it is code 404.
        Assert.Equal(400, (await Send(client, "source-availability/acquisitions/preview", new { acquisitionIds = Array.Empty<int>() }))["code"]!.Value<int>());
        Assert.Equal(404, (await Send(client, "source-availability/acquisitions/preview", new { acquisitionIds = new[] { id + 1 } }))["code"]!.Value<int>());
    }

    /// <summary>
    /// Sends GET when there is no body and a JSON POST otherwise.
    /// </summary>
    private static Task<JObject> Send(HttpClient client, string url, object? body = null) =>
        body == null ? client.GetJson(url) : client.PostJson(url, body);
}
