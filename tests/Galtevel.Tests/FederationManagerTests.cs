using System.Net;
using Galtevel.Abstractions.Models.Db;
using Galtevel.Modules.Acquisition.Abstractions.Models.Db;
using Galtevel.Modules.Acquisition.Abstractions.Models.Domain.Constants;
using Galtevel.Modules.RemoteAccess.Abstractions.Services;
using Galtevel.RenviRix.Business;
using Galtevel.RenviRix.Business.Components.CollectionMemo.Models.Db;
using Galtevel.Abstractions.Components.Tasks;
using Galtevel.Service.Components.Federation.MetadataReplicas;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Galtevel.Tests;

/// <summary>
/// Two instances: a device listening on a real port of 127.0.0.1, and a manager paired to it as the
/// README says (the device lists the manager in remote-access/devices.json, the manager lists the
/// device in remote-access/managed-servers.json). All of them run on 127.0.0.1, so the device
/// takes a request carrying a signature or X-Test-Remote-Address as one from another machine.
/// </summary>
public sealed class FederationManagerTests : IDisposable
{
    private const string Key = "AAECAwQFBgcICQoLDA0ODxAREhMUFRYXGBkaGxwdHh8";
    private readonly GaltevelAppFactory _deviceRoot = new();
    private readonly WebApplicationFactory<Galtevel.App.Program> _device;
    private readonly GaltevelAppFactory _manager;
    private readonly HttpClient _deviceClient;
    private readonly HttpClient _client;
    private readonly string _library;
    private readonly string _serverId;

    private sealed class RemoteCaller : IStartupFilter
    {
        public Action<IApplicationBuilder> Configure(Action<IApplicationBuilder> next) => app =>
        {
            app.Use((context, nextMiddleware) =>
            {
                if (context.Request.Headers.ContainsKey("Authorization") || context.Request.Headers.ContainsKey("X-Test-Remote-Address"))
                    context.Connection.RemoteIpAddress = IPAddress.Parse("192.0.2.10");
                return nextMiddleware(context);
            });
            next(app);
        };
    }

    public FederationManagerTests()
    {
        _device = _deviceRoot.WithWebHostBuilder(b => b.UseUrls("http://127.0.0.1:0").ConfigureServices(s => s.AddSingleton<IStartupFilter, RemoteCaller>()));
        _device.UseKestrel(0);
        _device.StartServer();
        _deviceClient = _device.CreateClient();
        _library = Path.Combine(_deviceRoot.Root, "library");
        using (var scope = _device.Services.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<GaltevelDbContext>();
            foreach (var folder in new[] { "x/A", "y/B" })
                db.Resources.Add(new ResourceDbModel { Path = Path.Combine(_library, folder), CreatedAt = DateTime.UtcNow, UpdatedAt = DateTime.UtcNow });
            db.SaveChanges();
        }
        Directory.CreateDirectory(Path.Combine(_deviceRoot.DataDirectory, "remote-access"));
        File.WriteAllText(Path.Combine(_deviceRoot.DataDirectory, "remote-access", "devices.json"),
            $$"""[{ "id": "manager", "name": "Manager", "key": "{{Key}}", "manager": true }]""");
        _serverId = JObject.Parse(_deviceClient.GetStringAsync("/management/library/info").Result)["serverId"]!.Value<string>()!;

        _manager = new GaltevelAppFactory();
        Directory.CreateDirectory(Path.Combine(_manager.DataDirectory, "remote-access"));
        File.WriteAllText(Path.Combine(_manager.DataDirectory, "remote-access", "managed-servers.json"),
            $$"""[{ "serverId": "{{_serverId}}", "name": "Device", "address": "{{_deviceClient.BaseAddress}}", "deviceId": "manager", "key": "{{Key}}", "state": "Active" }]""");
        _client = _manager.CreateClient();
    }

    public void Dispose()
    {
        _client.Dispose();
        _deviceClient.Dispose();
        _manager.Dispose();
        _device.Dispose();
        _deviceRoot.Dispose();
    }

    private static async Task<JObject> Json(HttpResponseMessage response) => JObject.Parse(await response.Content.ReadAsStringAsync());

    [Fact]
    public async Task Reads_the_devices_mapping_tree_through_the_manager()
    {
        var response = await _client.GetAsync($"/federation/local/servers/{_serverId}/path-mapping-tree?parent={Uri.EscapeDataString(_library)}");
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Equal(["x", "y"], (await Json(response))["nodes"]!.Select(n => n["name"]!.Value<string>()));
        var unknown = await _client.GetAsync($"/federation/local/servers/{new string('0', 32)}/path-mapping-tree");
        Assert.Equal(HttpStatusCode.NotFound, unknown.StatusCode);
    }

    [Fact]
    public async Task Renames_a_draft_and_a_memo_through_a_signed_edit_only_at_the_expected_values()
    {
        int task, memo;
        using (var scope = _device.Services.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<GaltevelDbContext>();
            var draft = new AcquisitionTaskDbModel { Title = "Old", Status = AcquisitionStatus.Pending, CreatedAt = DateTime.UtcNow, UpdatedAt = DateTime.UtcNow };
            var note = new CollectionMemoDbModel { Name = "Memo", UpdatedAt = DateTime.UtcNow };
            db.AddRange(draft, note);
            db.SaveChanges();
            (task, memo) = (draft.Id, note.Id);
        }
        var epoch = JObject.Parse(await _deviceClient.GetStringAsync("/management/library/info"))["libraryEpoch"];
        var query = $"?managedLibraryEpoch={epoch}&managedEditorVersion=1";
        var servers = _manager.Services.GetRequiredService<IManagedServerService>();
        Task<Modules.RemoteAccess.Abstractions.Models.ManagedServerResponse> Edit(string path, object body) =>
            servers.SendAsync(_serverId, HttpMethod.Put, $"/management/library/summary-edits/{path}{query}", JObject.FromObject(body).ToString());

        Assert.Equal(200, (await Edit($"acquisition/{task}/title", new { expectedRevision = 0, title = "New" })).StatusCode);
        var stale = await Edit($"acquisition/{task}/title", new { expectedRevision = 0, title = "Newer" });
        Assert.Equal(409, stale.StatusCode);
        Assert.Equal("ManagedSummaryChanged", JObject.Parse(stale.Body)["code"]!.Value<string>());
        Assert.Equal(200, (await Edit($"memos/{memo}/name", new { name = "Renamed", expectedName = "Memo" })).StatusCode);
        Assert.Equal(409, (await Edit($"memos/{memo}/name", new { name = "Again", expectedName = "Memo" })).StatusCode);

        var unsigned = new HttpRequestMessage(HttpMethod.Put, $"/management/library/summary-edits/memos/{memo}/name{query}")
            { Content = new StringContent("""{ "name": "Other", "expectedName": "Renamed" }""", System.Text.Encoding.UTF8, "application/json") };
        unsigned.Headers.Add("X-Test-Remote-Address", "192.0.2.10");
        Assert.Equal(HttpStatusCode.Forbidden, (await _deviceClient.SendAsync(unsigned)).StatusCode);
        using (var scope = _device.Services.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<GaltevelDbContext>();
            Assert.Equal(("New", 1), db.AcquisitionTasks.Where(t => t.Id == task).Select(t => ValueTuple.Create(t.Title, t.PlanRevision)).Single());
            Assert.Equal("Renamed", db.CollectionMemos.Single(m => m.Id == memo).Name);
        }
    }

    [Fact]
    public async Task Lists_the_profile_sources_and_previews_a_devices_resources()
    {
        var sources = (await Json(await _client.GetAsync("/resource-profile/sources")))["data"]!;
        Assert.Equal(["local", "managed"], sources.Select(s => s["kind"]!.Value<string>()));
        Assert.Equal(_serverId, sources[1]!["deviceId"]!.Value<string>());

        var preview = await _client.PostAsync($"/resource-profile/sources/{_serverId}/preview",
            new StringContent("""{ "keyword": "b" }""", System.Text.Encoding.UTF8, "application/json"));
        Assert.Equal(HttpStatusCode.OK, preview.StatusCode);
        var page = await Json(preview);
        Assert.Equal(1, page["totalCount"]!.Value<int>());
        Assert.Equal(Path.Combine(_library, "y", "B"), page["data"]![0]!["path"]!.Value<string>());
    }

    [Fact]
    public async Task Syncs_the_devices_metadata_into_the_managers_replica_and_carries_a_change()
    {
        Assert.Contains(_manager.Services.GetRequiredService<BTaskManager>().Tasks, t => t.Id == "MetadataSync");
        var epoch = JObject.Parse(await _deviceClient.GetStringAsync("/management/library/info"))["libraryEpoch"]!.Value<string>()!;
        var replica = new ReplicaIdentity(_serverId, epoch);
        var store = _manager.Services.GetRequiredService<MetadataReplicaStore>();
        async Task<JObject> Synced(int id)
        {
            using var scope = _manager.Services.CreateScope();
            await scope.ServiceProvider.GetRequiredService<MetadataReplicaSyncService>().SyncAllAsync(scope.ServiceProvider, default);
            return JObject.Parse(Assert.Single(await store.GetRowsByIdsAsync(replica, [id], default)).ResourceJson);
        }

        int first;
        using (var scope = _device.Services.CreateScope())
            first = scope.ServiceProvider.GetRequiredService<GaltevelDbContext>().Resources.Min(r => r.Id);
        Assert.Equal(JTokenType.Null, (await Synced(first))["playedAt"]!.Type);

        using (var scope = _device.Services.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<GaltevelDbContext>();
            db.Resources.Single(r => r.Id == first).PlayedAt = DateTime.UtcNow;
            db.SaveChanges();
        }
        Assert.NotEqual(JTokenType.Null, (await Synced(first))["playedAt"]!.Type);
    }

    [Fact]
    public async Task Answers_the_managers_resource_reads_from_the_replica_with_the_device_stopped()
    {
        var epoch = JObject.Parse(await _deviceClient.GetStringAsync("/management/library/info"))["libraryEpoch"]!.Value<string>()!;
        int first;
        using (var scope = _device.Services.CreateScope())
            first = scope.ServiceProvider.GetRequiredService<GaltevelDbContext>().Resources.Min(r => r.Id);
        using (var scope = _manager.Services.CreateScope())
            await scope.ServiceProvider.GetRequiredService<MetadataReplicaSyncService>().SyncAllAsync(scope.ServiceProvider, default);
        _device.Dispose();

        Task<HttpResponseMessage> Read(object request) => _client.PostAsync($"/federation/local/servers/{_serverId}/library",
            new StringContent(JObject.FromObject(request).ToString(), System.Text.Encoding.UTF8, "application/json"));
        var search = await Read(new { libraryEpoch = epoch, operation = "resourceSearch", body = new { pageSize = 1 } });
        Assert.Equal(HttpStatusCode.OK, search.StatusCode);
        var page = (await Json(search))["data"]!;
        Assert.Equal(2, page["totalCount"]!.Value<int>());
        Assert.Equal(Path.Combine(_library, "y", "B"), Assert.Single(page["data"]!)["path"]!.Value<string>());

        var one = (await Json(await Read(new { libraryEpoch = epoch, operation = "resourceGet", ids = new[] { first } })))["data"]!;
        Assert.Equal(Path.Combine(_library, "x", "A"), Assert.Single(one)["path"]!.Value<string>());
        Assert.Equal(HttpStatusCode.ServiceUnavailable, (await Read(new { libraryEpoch = epoch, operation = "resourcePathMappingTree" })).StatusCode);
    }
}
