/*
 * Drives the workspace endpoints under /app/profiles over HTTP: it adds, lists, renames, makes a
 * default and deletes, then checks the refusals. Every response is read as a JSON object with code
 * and data fields, where code 0 means success. The default choice is also checked in
 * startup-profile.json under the factory's registry directory.
 */
using System.Net;
using System.Net.Http.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Galtevel.Tests;

public sealed class WorkspaceTests
{
    [Fact]
    public async Task Adds_lists_renames_makes_default_and_removes_workspaces()
    {
        using var factory = new GaltevelAppFactory();
        using var client = factory.CreateClient();
        // Read hands each response to the Json extension, so every call site gets the body as a
        // JObject.
        static Task<JObject> Read(HttpResponseMessage r) => r.Json();

        // Each new workspace gets its own subdirectory of the factory root, with create set to
        // true.
        var a = await Read(await client.PostAsJsonAsync("/app/profiles", new { name = "A", directory = Path.Combine(factory.Root, "a"), create = true }));
        var b = await Read(await client.PostAsJsonAsync("/app/profiles", new { name = "B", directory = Path.Combine(factory.Root, "b"), create = true }));
        Assert.Equal(0, a["code"]!.Value<int>());
        string idA = a["data"]!["id"]!.Value<string>()!, idB = b["data"]!["id"]!.Value<string>()!;
        var list = await Read(await client.GetAsync("/app/profiles"));
        Assert.Equal(3, list["data"]!["profiles"]!.Count()); // the default one and the two added

        var renamed = await Read(await client.PutAsJsonAsync($"/app/profiles/{idA}", new { name = "A2", makeDefault = true }));
        Assert.Equal("A2", renamed["data"]!["name"]!.Value<string>());
        Assert.True(renamed["data"]!["isDefault"]!.Value<bool>());
        // Making A2 the default writes its id into startup-profile.json; this is a substring
        // check, not a parse of the JSON.
        Assert.Contains(idA, File.ReadAllText(Path.Combine(factory.RegistryDirectory, "startup-profile.json")));

        Assert.Equal(0, (await Read(await client.DeleteAsync($"/app/profiles/{idB}")))["code"]!.Value<int>());
        // The earlier three entries, minus B, leave the default workspace and A2.
        Assert.Equal(2, (await Read(await client.GetAsync("/app/profiles")))["data"]!["profiles"]!.Count());

        // The running workspace cannot be removed; an empty name and an unknown id are refused.
        var here = await Read(await client.PostAsJsonAsync("/app/profiles", new { name = "Here", directory = factory.DataDirectory, create = false }));
        // Pointing at the factory's DataDirectory, where the running database lives, yields a
        // workspace flagged isRunning.
        Assert.True(here["data"]!["isRunning"]!.Value<bool>());
        var removeRunning = await client.DeleteAsync($"/app/profiles/{here["data"]!["id"]}");
        // The refusal shows up twice: as HTTP 400 and as code 400 in the body.
        Assert.Equal(HttpStatusCode.BadRequest, removeRunning.StatusCode);
        Assert.Equal(400, (await Read(removeRunning))["code"]!.Value<int>());
        var unnamed = await client.PostAsJsonAsync("/app/profiles", new { name = "", directory = Path.Combine(factory.Root, "c"), create = true });
        // The empty name only needs a nonzero code, not a particular value or HTTP status.
        Assert.NotEqual(0, (await Read(unnamed))["code"]!.Value<int>());
        // An unknown id is checked only through the body code 404.
        Assert.Equal(404, (await Read(await client.DeleteAsync("/app/profiles/none")))["code"]!.Value<int>());
    }
}
