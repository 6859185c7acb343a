using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using Galtevel.Modules.Acquisition.Abstractions.Models.Db;
using Galtevel.RenviRix.Business;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Galtevel.Tests;

public sealed class SourceAvailabilityTests : IDisposable
{
    private readonly HttpListener _server = new();
    private readonly string _origin;

    /// <summary>A 127.0.0.1 server that refuses HEAD, serves /up, sends /old there and answers 404 to anything else.</summary>
    public SourceAvailabilityTests()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        _origin = $"http://127.0.0.1:{((IPEndPoint) probe.LocalEndpoint).Port}/";
        probe.Stop();
        _server.Prefixes.Add(_origin);
        _server.Start();
        _ = Task.Run(async () =>
        {
            while (_server.IsListening)
            {
                var context = await _server.GetContextAsync();
                var path = context.Request.Url!.AbsolutePath;
                context.Response.StatusCode = context.Request.HttpMethod == "HEAD" ? 405
                    : path == "/up" ? 200 : path == "/old" ? 302 : 404;
                if (path == "/old") context.Response.RedirectLocation = "/up";
                context.Response.Close();
            }
        });
    }

    public void Dispose() => _server.Close();

    [Fact]
    public async Task Previews_reads_and_applies_a_batch_of_source_checks()
    {
        using var factory = new GaltevelAppFactory();
        using var client = factory.CreateClient();
        var sources = new JArray(
            new JObject { ["id"] = "a", ["url"] = _origin + "old", ["kind"] = "http" },
            new JObject { ["id"] = "b", ["url"] = _origin + "gone", ["manualAvailabilityOverride"] = new JObject
                { ["taskId"] = 1, ["sourceFingerprint"] = "x", ["resolvedSourceFingerprint"] = "x", ["confirmedAt"] = "2026-01-01T00:00:00Z" } },
            new JObject { ["id"] = "c", ["url"] = "ftp://127.0.0.1/a.bin" });
        int id;
        using (var scope = factory.Services.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<GaltevelDbContext>();
            var task = new AcquisitionTaskDbModel { Title = "t", SourceRefsJson = sources.ToString(), CreatedAt = DateTime.UtcNow };
            db.AcquisitionTasks.Add(task);
            await db.SaveChangesAsync();
            id = task.Id;
        }

        string[] expected = ["available", "unavailable", "unsupported"];
        var rows = (await Send(client, $"source-availability/acquisitions/{id}"))["data"]!;
        Assert.Equal(expected, rows.Select(r => r["status"]!.Value<string>()));
        Assert.Equal(_origin + "up", rows[0]!["resolvedUrl"]!.Value<string>());
        Assert.Equal("UnsupportedSourceAvailabilityProbe", rows[2]!["probe"]!.Value<string>());

        var batch = (await Send(client, "source-availability/acquisitions/preview", new { acquisitionIds = new[] { id } }))["data"]!;
        var read = (await Send(client, $"source-availability/batches/{batch["id"]}"))["data"]!;
        Assert.Equal(expected, read["rows"]!.Select(r => r["status"]!.Value<string>()));

        var applied = (await Send(client, "source-availability/acquisitions/apply", new { batchId = batch["id"]!.Value<string>() }))["data"]!;
        Assert.Equal([1, 1, 1], new[] { "confirmed", "cleared", "unchanged" }.Select(k => applied[k]!.Value<int>()));
        rows = (await Send(client, $"source-availability/acquisitions/{id}"))["data"]!;
        Assert.Equal(id, rows[0]!["override"]!["taskId"]!.Value<int>());
        Assert.Equal(rows[0]!["sourceFingerprint"]!.Value<string>(), rows[0]!["override"]!["sourceFingerprint"]!.Value<string>());
        Assert.Equal(JTokenType.Null, rows[1]!["override"]!.Type);
        Assert.NotNull((await Send(client, $"source-availability/batches/{batch["id"]}"))["data"]!["appliedAt"]!.Value<DateTime?>());

        Assert.Equal(400, (await Send(client, "source-availability/acquisitions/preview", new { acquisitionIds = Array.Empty<int>() }))["code"]!.Value<int>());
        Assert.Equal(404, (await Send(client, "source-availability/acquisitions/preview", new { acquisitionIds = new[] { id + 1 } }))["code"]!.Value<int>());
    }

    private static async Task<JObject> Send(HttpClient client, string url, object? body = null)
    {
        var response = body == null ? await client.GetAsync(url) : await client.PostAsJsonAsync(url, body);
        return JObject.Parse(await response.Content.ReadAsStringAsync());
    }
}
