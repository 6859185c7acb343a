using System.Net;
using System.Net.Http.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Galtevel.Tests;

public sealed class ResourceFilesTests : IDisposable
{
    private readonly GaltevelAppFactory _factory = new();
    private readonly HttpClient _client;
    private readonly string _folder;
    private readonly int _id;

    public ResourceFilesTests()
    {
        _client = _factory.CreateClient();
        _folder = Directory.CreateDirectory(Path.Combine(_factory.Root, "library", "Resource A")).FullName;
        foreach (var name in new[] { "a.mp4", "b.mp3", "c.txt", "d.jpg", "e.bin" })
            File.WriteAllText(Path.Combine(_folder, name), $"content of {name}");
        _id = _factory.SeedResources(_folder).Single();
    }

    public void Dispose()
    {
        _client.Dispose();
        _factory.Dispose();
    }

    [Fact]
    public async Task Lists_browser_files_in_pages()
    {
        var first = await _client.GetJson($"/management/library/resources/{_id}/browser-files?pageSize=3");
        Assert.Equal(3, first["items"]!.Count());
        Assert.True(first["hasMore"]!.Value<bool>());
        var second = await _client.GetJson($"/management/library/resources/{_id}/browser-files?offset=3&pageSize=3");
        var names = first["items"]!.Concat(second["items"]!).Select(i => i["displayName"]!.Value<string>()).Order();
        Assert.Equal(["a.mp4", "b.mp3", "c.txt", "d.jpg"], names);
        Assert.False(second["hasMore"]!.Value<bool>());
        Assert.Equal(HttpStatusCode.BadRequest, (await _client.GetAsync($"/management/library/resources/{_id}/browser-files?scope=nope")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await _client.GetAsync("/management/library/resources/999/browser-files")).StatusCode);
    }

    [Fact]
    public async Task Plays_a_listed_file_and_refuses_one_not_listed()
    {
        var listing = await _client.GetJson($"/management/library/resources/{_id}/browser-files");
        var key = listing["items"]!.First(i => i["displayName"]!.Value<string>() == "a.mp4")["key"]!.Value<string>();
        var played = await _client.GetByteArrayAsync($"/management/library/resources/{_id}/media?key={Uri.EscapeDataString(key!)}&origin=Filename");
        Assert.Equal(File.ReadAllBytes(Path.Combine(_folder, "a.mp4")), played);

        var outside = Path.Combine(_factory.Root, "other.mp4");
        File.WriteAllText(outside, "x");
        var refused = await _client.GetAsync($"/management/library/resources/{_id}/media?key={Uri.EscapeDataString(outside)}");
        Assert.Equal(HttpStatusCode.NotFound, refused.StatusCode);
    }

    [Fact]
    public async Task Native_fallback_allows_an_unconfigured_file_of_the_resource()
    {
        var inside = Uri.EscapeDataString(Path.Combine(_folder, "e.bin"));
        var fallback = await _client.GetJson($"/management/library/resources/{_id}/native-fallback?key={inside}&origin=Filename");
        Assert.False(fallback["result"]!.Value<bool>()); // not a media or text file
        var media = Uri.EscapeDataString(Path.Combine(_folder, "b.mp3"));
        Assert.True((await _client.GetJson($"/management/library/resources/{_id}/native-fallback?key={media}&origin=Filename"))["result"]!.Value<bool>());
        Assert.False((await _client.GetJson($"/management/library/resources/{_id}/native-fallback?key={media}"))["result"]!.Value<bool>());
    }

    [Fact]
    public async Task Uploads_an_attachment_into_the_resource_folder()
    {
        var body = new { fileName = "notes.txt", base64 = Convert.ToBase64String("hello"u8.ToArray()) };
        var response = await _client.PostAsJsonAsync($"/management/library/resources/{_id}/attachment", body);
        response.EnsureSuccessStatusCode();
        Assert.Equal("hello", File.ReadAllText(Path.Combine(_folder, "notes.txt")));

        Assert.Equal(HttpStatusCode.BadRequest, (await _client.PostAsJsonAsync($"/management/library/resources/{_id}/attachment", new { fileName = "", body.base64 })).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await _client.PostAsJsonAsync($"/management/library/resources/{_id}/attachment", new { body.fileName, base64 = "not base64!" })).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await _client.PostAsJsonAsync("/management/library/resources/999/attachment", body)).StatusCode);
    }

    [Fact]
    public async Task Uploads_a_torrent_as_a_pending_acquisition_of_the_resource()
    {
        var torrent = "d4:infod4:name5:a.mp4ee"u8.ToArray();
        var response = await _client.PostAsJsonAsync($"/management/library/resources/{_id}/torrent",
            new { fileName = "a.torrent", base64 = Convert.ToBase64String(torrent) });
        var taskId = (await response.Json())["data"]!.Value<int>();

        var task = _factory.Db(db => db.AcquisitionTasks.Single(t => t.Id == taskId));
        Assert.Equal(_id, task.ResourceId);
        Assert.Equal(torrent, File.ReadAllBytes(task.LeadValue!));
        Assert.Equal(_folder, task.TargetDirectory);
    }
}
