/*
 * Runs a device instance on a real loopback port and a manager instance that reaches it over HTTP.
 * Through the device, the manager reads its mapping tree, sends signed summary edits, lists and
 * previews its resources as a profile source, replicates its metadata, and answers reads from that
 * replica after the device has stopped. The constructor seeds resources x/A and y/B, pairs the
 * manager on the device, and writes the manager's managed-servers.json before the manager client
 * exists. xUnit runs the constructor and Dispose around every test, so each test starts from fresh
 * instances.
 */
using System.Net;
using System.Net.Http.Json;
using Galtevel.Modules.Acquisition.Abstractions.Models.Db;
using Galtevel.Modules.Acquisition.Abstractions.Models.Domain.Constants;
using Galtevel.Modules.RemoteAccess.Abstractions.Services;
using Galtevel.RenviRix.Business;
using Galtevel.RenviRix.Business.Components.CollectionMemo.Models.Db;
using Galtevel.Abstractions.Components.Tasks;
using Galtevel.Service.Components.Federation.MetadataReplicas;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Galtevel.Tests;

/// <summary>
/// Two instances: a device listening on a real port of 127.0.0.1, and a manager paired to it as the
/// README says (the device lists the manager in remote-access/devices.json, the manager lists the
/// device in remote-access/managed-servers.json). All of them run on 127.0.0.1, as on one machine;
/// the device takes a request carrying the test remote header as one from another machine.
/// </summary>
public sealed class FederationManagerTests : IDisposable
{
    /// <summary>
    /// _deviceRoot owns the device's data folder and pairing, while _device is its remote-caller
    /// view that actually listens.
    /// </summary>
    private readonly GaltevelAppFactory _deviceRoot = new();
    private readonly WebApplicationFactory<Galtevel.App.Program> _device;
    private readonly GaltevelAppFactory _manager;
    private readonly HttpClient _deviceClient;
    private readonly HttpClient _client;
    private readonly string _library;
    private readonly string _serverId;

    public FederationManagerTests()
    {
        _device = _deviceRoot.WithRemoteCallers();
        // UseKestrel(0) leaves Kestrel on its default localhost:5000 here, which another run may hold.
        _device.UseKestrel(o => o.Listen(IPAddress.Loopback, 0));
        // Starting the server gives the device a real base address that the manager can call.
        _device.StartServer();
        _deviceClient = _device.CreateClient();
        _library = Path.Combine(_deviceRoot.Root, "library");
        _device.SeedResources(Path.Combine(_library, "x/A"), Path.Combine(_library, "y/B"));
        // Pairs the id "manager" with manager rights; the manager's file below uses the same id
        // and DeviceKey to sign its calls.
        _deviceRoot.PairDevice("manager", manager: true);
        // Constructors cannot await, so this blocks. The server id names the device in every
        // manager route and in the managed-servers entry.
        _serverId = _deviceClient.GetJson("/management/library/info").Result["serverId"]!.Value<string>()!;

        _manager = new GaltevelAppFactory();
        // The managed-servers file is written before _manager.CreateClient starts the manager,
        // pointing at the device's live base address.
        Directory.CreateDirectory(Path.Combine(_manager.DataDirectory, "remote-access"));
        File.WriteAllText(Path.Combine(_manager.DataDirectory, "remote-access", "managed-servers.json"),
            $$"""[{ "serverId": "{{_serverId}}", "name": "Device", "address": "{{_deviceClient.BaseAddress}}", "deviceId": "manager", "key": "{{GaltevelAppFactory.DeviceKey}}", "state": "Active" }]""");
        _client = _manager.CreateClient();
    }

    /// <summary>
    /// Clients go first, then the manager, then both views of the device.
    /// </summary>
    public void Dispose()
    {
        _client.Dispose();
        _deviceClient.Dispose();
        _manager.Dispose();
        _device.Dispose();
        _deviceRoot.Dispose();
    }

    /// <summary>
    /// Edits and replica reads must quote the device's current library epoch, so it is read fresh
    /// from the device.
    /// </summary>
    private async Task<string> Epoch() => (await _deviceClient.GetJson("/management/library/info"))["libraryEpoch"]!.Value<string>()!;

    /// <summary>One run of what the manager's MetadataSync task does every 15 seconds.</summary>
    private async Task SyncReplica()
    {
        using var scope = _manager.Services.CreateScope();
        // The sync service takes a service provider, so one run gets a scope of its own.
        await scope.ServiceProvider.GetRequiredService<MetadataReplicaSyncService>().SyncAllAsync(scope.ServiceProvider, default);
    }

    [Fact]
    public async Task Reads_the_devices_mapping_tree_through_the_manager()
    {
        var response = await _client.GetAsync($"/federation/local/servers/{_serverId}/path-mapping-tree?parent={Uri.EscapeDataString(_library)}");
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Equal(["x", "y"], (await response.Json())["nodes"]!.Select(n => n["name"]!.Value<string>()));
        // An id that was never registered answers 404.
        var unknown = await _client.GetAsync($"/federation/local/servers/{new string('0', 32)}/path-mapping-tree");
        Assert.Equal(HttpStatusCode.NotFound, unknown.StatusCode);
    }

    [Fact]
    public async Task Renames_a_draft_and_a_memo_through_a_signed_edit_only_at_the_expected_values()
    {
        // Writes straight into the device's database, giving one acquisition draft and one memo to
        // rename.
        var (task, memo) = _device.Db(db =>
        {
            var draft = new AcquisitionTaskDbModel { Title = "Old", Status = AcquisitionStatus.Pending, CreatedAt = DateTime.UtcNow, UpdatedAt = DateTime.UtcNow };
            var note = new CollectionMemoDbModel { Name = "Memo", UpdatedAt = DateTime.UtcNow };
            db.AddRange(draft, note);
            db.SaveChanges();
            return (draft.Id, note.Id);
        });
        var epoch = await Epoch();
        var query = $"?managedLibraryEpoch={epoch}&managedEditorVersion=1";
        var servers = _manager.Services.GetRequiredService<IManagedServerService>();
        // Sends through IManagedServerService, which signs the request as the paired manager.
        Task<Modules.RemoteAccess.Abstractions.Models.ManagedServerResponse> Edit(string path, object body) =>
            servers.SendAsync(_serverId, HttpMethod.Put, $"/management/library/summary-edits/{path}{query}", JObject.FromObject(body).ToString());

        // A fresh draft is at revision 0; the accepted edit raises PlanRevision to 1, as checked
        // at the end.
        Assert.Equal(200, (await Edit($"acquisition/{task}/title", new { expectedRevision = 0, title = "New" })).StatusCode);
        // Quoting revision 0 again is stale and is refused with 409 ManagedSummaryChanged.
        var stale = await Edit($"acquisition/{task}/title", new { expectedRevision = 0, title = "Newer" });
        Assert.Equal(409, stale.StatusCode);
        Assert.Equal("ManagedSummaryChanged", JObject.Parse(stale.Body)["code"]!.Value<string>());
        // A memo edit is guarded by its expected name; once renamed, the old name "Memo" no longer
        // matches.
        Assert.Equal(200, (await Edit($"memos/{memo}/name", new { name = "Renamed", expectedName = "Memo" })).StatusCode);
        Assert.Equal(409, (await Edit($"memos/{memo}/name", new { name = "Again", expectedName = "Memo" })).StatusCode);

        // An unsigned request marked as remote is refused with 403. The database checks then show
        // that only the two signed edits landed.
        var unsigned = new HttpRequestMessage(HttpMethod.Put, $"/management/library/summary-edits/memos/{memo}/name{query}")
            { Content = new StringContent("""{ "name": "Other", "expectedName": "Renamed" }""", System.Text.Encoding.UTF8, "application/json") };
        unsigned.Headers.Add(GaltevelAppFactory.RemoteHeader, "yes");
        Assert.Equal(HttpStatusCode.Forbidden, (await _deviceClient.SendAsync(unsigned)).StatusCode);
        Assert.Equal(("New", 1), _device.Db(db => db.AcquisitionTasks.Where(t => t.Id == task).Select(t => ValueTuple.Create(t.Title, t.PlanRevision)).Single()));
        Assert.Equal("Renamed", _device.Db(db => db.CollectionMemos.Single(m => m.Id == memo).Name));
    }

    [Fact]
    public async Task Lists_the_profile_sources_and_previews_a_devices_resources()
    {
        var sources = (await _client.GetJson("/resource-profile/sources"))["data"]!;
        // The local library is listed first, then the managed device, whose deviceId is the server
        // id.
        Assert.Equal(["local", "managed"], sources.Select(s => s["kind"]!.Value<string>()));
        Assert.Equal(_serverId, sources[1]!["deviceId"]!.Value<string>());

        // The keyword "b" matches only y/B among the two seeded resources.
        var preview = await _client.PostAsJsonAsync($"/resource-profile/sources/{_serverId}/preview", new { keyword = "b" });
        Assert.Equal(HttpStatusCode.OK, preview.StatusCode);
        var page = await preview.Json();
        Assert.Equal(1, page["totalCount"]!.Value<int>());
        Assert.Equal(Path.Combine(_library, "y", "B"), page["data"]![0]!["path"]!.Value<string>());

        // FileName (internal pool 1, id 15): Equals is 1, Contains 2; an Or group is 2.
        async Task<string[]> Names(int combinator, params object[] filters) =>
            [.. (await (await _client.PostAsJsonAsync($"/resource-profile/sources/{_serverId}/preview",
                new { group = new { combinator, filters } })).Json())["data"]!.Select(r => r["displayName"]!.Value<string>()!).Order()];
        // Contains "b" ignores case and matches only B. Equals " a " is trimmed and matches only
        // A.
        Assert.Equal(["B"], await Names(1, new { propertyPool = 1, propertyId = 15, operation = 2, dbValue = "b" }));
        Assert.Equal(["A"], await Names(1, new { propertyPool = 1, propertyId = 15, operation = 1, dbValue = " a " }));
        // Or of Equals "A" and Equals "B" matches both. A disabled filter is ignored, so the And
        // group below also returns both.
        Assert.Equal(["A", "B"], await Names(2, new { propertyPool = 1, propertyId = 15, operation = 1, dbValue = "A" },
            new { propertyPool = 1, propertyId = 15, operation = 1, dbValue = "B" }));
        Assert.Equal(["A", "B"], await Names(1, new { propertyPool = 1, propertyId = 15, operation = 1, dbValue = "B", disabled = true }));

        var properties = await _client.GetJson($"/resource-profile/sources/{_serverId}/properties");
        // The device exposes only the FileName property to this source.
        Assert.Equal("FileName", Assert.Single(properties["data"]!)["name"]!.Value<string>());
        var unknown = await _client.GetAsync($"/resource-profile/sources/{new string('0', 32)}/properties");
        Assert.Equal(HttpStatusCode.NotFound, unknown.StatusCode);
        // An unknown server is named in the error field, not only by the status.
        Assert.Equal("InvalidServer", (await unknown.Json())["error"]!.Value<string>());
    }

    [Fact]
    public async Task Syncs_the_devices_metadata_into_the_managers_replica_and_carries_a_change()
    {
        // The manager registers the MetadataSync background task; the test runs the same sync
        // directly.
        Assert.Contains(_manager.Services.GetRequiredService<BTaskManager>().Tasks, t => t.Id == "MetadataSync");
        var epoch = await Epoch();
        // Replica rows are keyed by server id and library epoch.
        var replica = new ReplicaIdentity(_serverId, epoch);
        var store = _manager.Services.GetRequiredService<MetadataReplicaStore>();
        async Task<JObject> Synced(int id)
        {
            await SyncReplica();
            return JObject.Parse(Assert.Single(await store.GetRowsByIdsAsync(replica, [id], default)).ResourceJson);
        }

        var first = _device.Db(db => db.Resources.Min(r => r.Id));
        // The first resource has never been played, so its replicated playedAt is null.
        Assert.Equal(JTokenType.Null, (await Synced(first))["playedAt"]!.Type);

        _device.Db(db =>
        {
            db.Resources.Single(r => r.Id == first).PlayedAt = DateTime.UtcNow;
            db.SaveChanges();
        });
        // After the device's change, the next sync carries the new playedAt into the replica.
        Assert.NotEqual(JTokenType.Null, (await Synced(first))["playedAt"]!.Type);
    }

    [Fact]
    public async Task Answers_the_managers_resource_reads_from_the_replica_with_the_device_stopped()
    {
        var epoch = await Epoch();
        var first = _device.Db(db => db.Resources.Min(r => r.Id));
        // Syncing before stopping the device means every later read must be answered from the
        // replica.
        await SyncReplica();
        _device.Dispose();

        Task<HttpResponseMessage> Read(object request) => _client.PostAsJsonAsync($"/federation/local/servers/{_serverId}/library", request);
        // A page size of 1 still reports totalCount 2, with y/B as the single row returned.
        var search = await Read(new { libraryEpoch = epoch, operation = "resourceSearch", body = new { pageSize = 1 } });
        Assert.Equal(HttpStatusCode.OK, search.StatusCode);
        var page = (await search.Json())["data"]!;
        Assert.Equal(2, page["totalCount"]!.Value<int>());
        Assert.Equal(Path.Combine(_library, "y", "B"), Assert.Single(page["data"]!)["path"]!.Value<string>());
        var byName = (await (await Read(new { libraryEpoch = epoch, operation = "resourceSearch", body = new { keyword = "a" } })).Json())["data"]!;
        Assert.Equal(Path.Combine(_library, "x", "A"), Assert.Single(byName["data"]!)["path"]!.Value<string>());
        Assert.Equal(HttpStatusCode.OK, (await Read(new { libraryEpoch = epoch, operation = "resourceDisplayOptions" })).StatusCode);
        var properties = (await (await Read(new { libraryEpoch = epoch, operation = "properties" })).Json())["data"]!;
        Assert.Equal("FileName", Assert.Single(properties)["name"]!.Value<string>());

        var one = (await (await Read(new { libraryEpoch = epoch, operation = "resourceGet", ids = new[] { first } })).Json())["data"]!;
        Assert.Equal(Path.Combine(_library, "x", "A"), Assert.Single(one)["path"]!.Value<string>());
        // The mapping tree is not held in the replica, so it needs the live device and answers
        // 503.
        Assert.Equal(HttpStatusCode.ServiceUnavailable, (await Read(new { libraryEpoch = epoch, operation = "resourcePathMappingTree" })).StatusCode);
    }
}
