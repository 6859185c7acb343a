/*
 * Exercises the management endpoints a device uses against a library seeded with three resources
 * in folders x, y and z: reading and renaming the device with checks on the expected name and
 * library epoch, the library info summary, a paged walk of the folder mapping tree, and
 * checkpointed metadata paging. xUnit builds one instance per test, so each test gets its own
 * factory and client, and Dispose releases the client before the factory that made it. The
 * metadata test also edits the database directly between pages to show a change reaching a later
 * page.
 */
using System.Net;
using System.Net.Http.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Galtevel.Tests;

public sealed class FederationOwnerTests : IDisposable
{
    private readonly GaltevelAppFactory _factory = new();
    private readonly HttpClient _client;
    private readonly string _library;

    public FederationOwnerTests()
    {
        _client = _factory.CreateClient();
        _library = Path.Combine(_factory.Root, "library");
        // Seeds three resources, at x/A, y/B and z/C, so the library folder has three direct
        // children x, y and z; the counts of 3 and the two-per-page tree walk depend on this.
        _factory.SeedResources(Path.Combine(_library, "x/A"), Path.Combine(_library, "y/B"), Path.Combine(_library, "z/C"));
    }

    public void Dispose()
    {
        _client.Dispose();
        _factory.Dispose();
    }

    [Fact]
    public async Task Reads_and_renames_the_device()
    {
        var current = await _client.GetJson("/management/device-name");
        // The epoch and current name read here are the preconditions every rename below must send
        // back.
        var epoch = current["libraryEpoch"]!.Value<string>();
        var name = current["name"]!.Value<string>();

        var renamed = await _client.PutAsJsonAsync("/management/device-name", new { name = "Living room", expectedName = name, libraryEpoch = epoch });
        Assert.Equal("Living room", (await renamed.Json())["name"]!.Value<string>());
        Assert.Equal("Living room", (await _client.GetJson("/management/device-name"))["name"]!.Value<string>());

        // Sends the expectedName from before the first rename, so it no longer matches Living room
        // and the server answers Conflict with DeviceNameChanged instead of overwriting.
        var stale = await _client.PutAsJsonAsync("/management/device-name", new { name = "Den", expectedName = name, libraryEpoch = epoch });
        Assert.Equal(HttpStatusCode.Conflict, stale.StatusCode);
        Assert.Equal("DeviceNameChanged", (await stale.Json())["error"]!.Value<string>());
        // A whitespace-only name is BadRequest even though expectedName and epoch both match.
        var empty = await _client.PutAsJsonAsync("/management/device-name", new { name = " ", expectedName = "Living room", libraryEpoch = epoch });
        Assert.Equal(HttpStatusCode.BadRequest, empty.StatusCode);
        // An empty expectedName is refused as InvalidDeviceName, and the final read shows none of
        // the failed requests changed the stored name.
        var noExpected = await _client.PutAsJsonAsync("/management/device-name", new { name = "Den", expectedName = "", libraryEpoch = epoch });
        Assert.Equal("InvalidDeviceName", (await noExpected.Json())["error"]!.Value<string>());
        Assert.Equal("Living room", (await _client.GetJson("/management/device-name"))["name"]!.Value<string>());
    }

    [Fact]
    public async Task Reads_the_library_info()
    {
        var device = await _client.GetJson("/management/device-name");
        var info = await _client.GetJson("/management/library/info");
        Assert.Equal(device["libraryEpoch"], info["libraryEpoch"]);
        Assert.Equal(device["name"], info["name"]);
        Assert.Equal(3, info["resourceCount"]!.Value<long>());
        Assert.Equal(JTokenType.Null, info["summaryEditorVersion"]!.Type);
        // A managedLibraryEpoch equal to the current epoch is accepted; the next request, with the
        // 32-character filler instead, is answered Conflict.
        Assert.Equal(HttpStatusCode.OK, (await _client.GetAsync($"/management/library/info?managedLibraryEpoch={info["libraryEpoch"]}")).StatusCode);
        Assert.Equal(HttpStatusCode.Conflict, (await _client.GetAsync($"/management/library/info?managedLibraryEpoch={new string('0', 32)}")).StatusCode);
    }

    [Fact]
    public async Task Walks_the_mapping_tree_with_a_cursor()
    {
        var url = "/management/library/path-mapping-tree";
        var top = await _client.GetJson($"{url}?parent={Uri.EscapeDataString(_factory.Root)}");
        // Listing the factory root yields only the library folder, whose resourceCount of 3 counts
        // every resource beneath it.
        var node = Assert.Single(top["nodes"]!);
        Assert.Equal(_library, node["serverPath"]!.Value<string>());
        Assert.Equal(3, node["resourceCount"]!.Value<long>());
        Assert.True(node["hasChildren"]!.Value<bool>());

        // With limit=2 the children arrive as x and y in name order plus a nextCursor; sending
        // that cursor returns the remaining z with a null nextCursor, which marks the end.
        var first = await _client.GetJson($"{url}?parent={Uri.EscapeDataString(_library)}&limit=2");
        Assert.Equal(["x", "y"], first["nodes"]!.Select(n => n["name"]!.Value<string>()));
        var cursor = first["nextCursor"]!.Value<string>();
        var second = await _client.GetJson($"{url}?parent={Uri.EscapeDataString(_library)}&limit=2&cursor={cursor}");
        Assert.Equal("z", Assert.Single(second["nodes"]!)["name"]!.Value<string>());
        // The test expects z to report no children although the seeded path z/C lies under it.
        Assert.False(second["nodes"]![0]!["hasChildren"]!.Value<bool>());
        Assert.Equal(JTokenType.Null, second["nextCursor"]!.Type);

        // A cursor the server cannot read is answered Conflict with code MappingTreeExpired, not
        // BadRequest.
        var badCursor = await _client.GetAsync($"{url}?parent={Uri.EscapeDataString(_library)}&cursor=not-a-cursor");
        Assert.Equal(HttpStatusCode.Conflict, badCursor.StatusCode);
        Assert.Equal("MappingTreeExpired", (await badCursor.Json())["code"]!.Value<string>());
        Assert.Equal((HttpStatusCode)422, (await _client.GetAsync($"{url}?limit=0")).StatusCode);
    }

    [Fact]
    public async Task Pages_metadata_and_carries_a_change_in_the_next_page()
    {
        var head = await _client.GetJson("/management/library/metadata/head");
        Assert.Equal(3, head["start"]!["sequence"]!.Value<long>());
        // An empty checkpoint, with no generation, sequence 0, no cursor and not complete, so
        // paging starts from the beginning.
        var checkpoint = new JObject { ["generation"] = null, ["sequence"] = 0, ["cursor"] = null, ["complete"] = false };

        var first = await Page(checkpoint, 2);
        Assert.Equal(2, first["upserts"]!.Count());
        Assert.False(first["next"]!["complete"]!.Value<bool>());
        var second = await Page((JObject)first["next"]!, 2);
        var last = Assert.Single(second["upserts"]!);
        Assert.EndsWith("C", JObject.Parse(last["resourceJson"]!.Value<string>()!)["path"]!.Value<string>());
        Assert.True(second["next"]!["complete"]!.Value<bool>());

        // Setting PlayedAt on the lowest-Id resource directly in the database is a change the
        // completed checkpoint has not yet seen.
        _factory.Db(db =>
        {
            db.Resources.OrderBy(r => r.Id).First().PlayedAt = DateTime.UtcNow;
            db.SaveChanges();
        });

        // Paging on from the completed checkpoint returns only that changed resource, the first
        // upsert of page one, now with playedAt set, and the sequence moves from 3 to 4.
        var third = await Page((JObject)second["next"]!, 2);
        var changed = Assert.Single(third["upserts"]!);
        Assert.Equal(first["upserts"]![0]!["resourceId"], changed["resourceId"]);
        Assert.NotEqual(JTokenType.Null, JObject.Parse(changed["resourceJson"]!.Value<string>()!)["playedAt"]!.Type);
        Assert.Equal(4, third["next"]!["sequence"]!.Value<long>());
    }

    /// <summary>
    /// Builds the body with Newtonsoft so the checkpoint JObject goes back exactly as the server
    /// returned it, and requires OK before parsing the reply.
    /// </summary>
    private async Task<JObject> Page(JObject checkpoint, int pageSize)
    {
        var response = await _client.PostAsync("/management/library/metadata/page",
            new StringContent(new JObject { ["checkpoint"] = checkpoint, ["pageSize"] = pageSize }.ToString(), System.Text.Encoding.UTF8, "application/json"));
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return await response.Json();
    }
}
