/*
 * Drives the local recovery batch endpoints end to end: previewing directories, sizing them,
 * applying batches that run in the background, pausing, resuming and cancelling them, then
 * starting a second app on the same root to check that batch state was kept. Post and Poll wrap
 * the shared route, and Poll hands Eventually a callback that yields the batch only when its
 * status matches and null otherwise.
 */
using Newtonsoft.Json.Linq;
using Xunit;

namespace Galtevel.Tests;

public sealed class LocalRecoveryBatchTests
{
    private const string Route = "/acquisition/tasks/local-recovery-batches";

    private static Task<JObject> Post(HttpClient client, string path, object body) => client.PostJson(Route + path, body);

    private static Task<JObject> Poll(HttpClient client, string id, string status) => TestHelpers.Eventually(async () =>
    {
        var batch = await client.GetJson($"{Route}/{id}");
        return batch["data"]!["status"]!.Value<string>() == status ? batch : null;
    }, status);

    [Fact]
    public async Task Previews_sizes_applies_and_controls_batches_that_survive_a_restart()
    {
        using var temp = new TempRoot();
        var root = temp.Folder;
        var factory = new GaltevelAppFactory(root);
        var client = factory.CreateClient();
        // 300 folders each hold a 10-byte part.bin, so two folders need the 20 bytes the capacity
        // check asserts.
        var folders = Enumerable.Range(0, 300).Select(i => Path.Combine(root, "downloads", $"work {i:000}")).ToList();
        foreach (var folder in folders)
            File.WriteAllText(Path.Combine(Directory.CreateDirectory(folder).FullName, "part.bin"), "0123456789");

        // Appending -gone to folders[0] names a directory that was never created, reported as
        // missing beside the two ready folders.
        var preview = await Post(client, "/preview", new { directories = new[] { folders[0], folders[1], folders[0] + "-gone" } });
        Assert.Equal(["ready", "ready", "missing"], preview["data"]!["items"]!.Select(i => i["status"]!.Value<string>()));
        // An empty directory list comes back with code 400 in the body.
        Assert.Equal(400, (await Post(client, "/preview", new { directories = Array.Empty<string>() }))["code"]!.Value<int>());
        var capacity = await Post(client, "/capacity", new { directories = folders.Take(2) });
        Assert.Equal(20, capacity["data"]!["requiredBytes"]!.Value<long>());
        Assert.True(capacity["data"]!["fits"]!.Value<bool>());

        var applied = await Post(client, "/apply", new { directories = folders.Take(150) });
        var id = applied["data"]!["id"]!.Value<string>()!;
        var paused = await Post(client, $"/{id}/pause", new { });
        Assert.Equal("paused", paused["data"]!["status"]!.Value<string>());
        // The pause is expected to land before all 150 directories are processed.
        Assert.True(paused["data"]!["processed"]!.Value<int>() < 150);
        // A second batch over the same 150 folders runs to completion while the first is paused;
        // the first then resumes with code 0 and still ends with every item adopted.
        var twin = (await Post(client, "/apply", new { directories = folders.Take(150) }))["data"]!["id"]!.Value<string>()!;
        await Poll(client, twin, "completed");
        Assert.Equal(0, (await Post(client, $"/{id}/resume", new { }))["code"]!.Value<int>());
        var done = await Poll(client, id, "completed");
        Assert.All(done["data"]!["items"]!, i => Assert.Equal("adopted", i["status"]!.Value<string>()));
        // Pausing a batch that has already completed is refused with code 400.
        Assert.Equal(400, (await Post(client, $"/{id}/pause", new { }))["code"]!.Value<int>());

        var second = (await Post(client, "/apply", new { directories = folders.Skip(150) }))["data"]!["id"]!.Value<string>()!;
        Assert.Equal("cancelled", (await Post(client, $"/{second}/cancel", new { }))["data"]!["status"]!.Value<string>());
        var list = await client.GetJson(Route);
        // Three batches: the paused and resumed one, its twin, and the cancelled one.
        Assert.Equal(3, list["data"]!.Count());

        // The first app is disposed before a new factory opens the same root, so the second sees
        // only what the first stored.
        client.Dispose();
        factory.Dispose();
        using (var restarted = new GaltevelAppFactory(root))
        using (var again = restarted.CreateClient())
        {
            Assert.Equal("completed", (await Poll(again, id, "completed"))["data"]!["status"]!.Value<string>());
            Assert.Equal("cancelled", (await again.GetJson($"{Route}/{second}"))["data"]!["status"]!.Value<string>());
            Assert.True(restarted.Db(db => db.AcquisitionTasks.Count()) >= 150);
            // No two acquisition tasks share a LeadValue, although two batches covered the same
            // 150 folders.
            Assert.Equal(restarted.Db(db => db.AcquisitionTasks.Count()), restarted.Db(db => db.AcquisitionTasks.Select(t => t.LeadValue).Distinct().Count()));
        }
    }
}
