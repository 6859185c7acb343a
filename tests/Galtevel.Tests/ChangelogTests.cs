/*
 * Checks the changelog routes against the releases the factory serves: the index with its latest
 * and preview versions, a from–to range, and one version's text. Errors arrive inside the JSON
 * envelope's code field: 404 for an unknown version and 400 for a reversed or incomplete range.
 */
using Newtonsoft.Json.Linq;
using Xunit;

namespace Galtevel.Tests;

public sealed class ChangelogTests
{
    [Fact]
    public async Task Serves_the_index_a_range_and_one_version()
    {
        using var factory = new GaltevelAppFactory();
        using var client = factory.CreateClient();

        var index = (await client.GetJson("/changelog/releases"))["data"]!;
        Assert.Equal("1.9.1", index["latestVersion"]!.Value<string>());
        Assert.Equal(3, index["releases"]!.Count());
        // Previews are listed apart, so latestVersion stays 1.9.1 even though 1.10.0-preview.1
        // sorts higher.
        Assert.Contains("1.10.0-preview.1", index["previewVersions"]!.Values<string>());

        var range = (await client.GetJson("/changelog/range?from=1.8.0&to=1.9.1"))["data"]!;
        // The range excludes "from" and includes "to": 1.8.0 to 1.9.1 yields 1.9.0 and 1.9.1.
        Assert.Equal(["1.9.0", "1.9.1"], range["entries"]!.Select(e => e["version"]!.Value<string>()));

        var one = (await client.GetJson("/changelog/content?version=1.9.0"))["data"]!;
        Assert.Contains("workspaces", one["text"]!.Value<string>());

        var unknown = await client.GetAsync("/changelog/content?version=0.0.1");
        Assert.Equal(404, (await unknown.Json())["code"]!.Value<int>());
        var reversed = await client.GetAsync("/changelog/range?from=1.9.1&to=1.8.0");
        Assert.Equal(400, (await reversed.Json())["code"]!.Value<int>());
        // A range without "from" is refused like a reversed one.
        Assert.Equal(400, (await (await client.GetAsync("/changelog/range?to=1.9.1")).Json())["code"]!.Value<int>());
    }
}
