/*
 * Covers the file endpoints of one seeded resource whose folder holds five small files: paged
 * listing of browsable files, streaming a listed file, the native-fallback check, attachment
 * upload and torrent upload. Listing hands out keys, and media access honours only a key tied to
 * this resource, so a real file outside the folder is refused. The torrent test builds bencoded
 * torrents by hand and waits in SettledUpload until the acquisition task created by the upload
 * reaches Completed or Failed, then inspects the task row and the BitTorrent manager's jobs.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text;
using Galtevel.Modules.Acquisition.Abstractions.Models.Db;
using Galtevel.Modules.Acquisition.Abstractions.Models.Domain.Constants;
using Galtevel.Modules.Bittorrent.Abstractions;
using Galtevel.Modules.Bittorrent.Models;
using Microsoft.Extensions.DependencyInjection;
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
        // Of these five files the browser listing returns only the first four; e.bin is left out.
        foreach (var name in new[] { "a.mp4", "b.mp3", "c.txt", "d.jpg", "e.bin" })
            File.WriteAllText(Path.Combine(_folder, name), $"content of {name}");
        // SeedResources returns the new resource ids, and Single fails setup unless exactly one
        // was created.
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
        // Four listable files in pages of three: the first page has three with hasMore true, the
        // second from offset 3 has one with hasMore false. Names are sorted before comparing, so
        // page order is not asserted.
        var first = await _client.GetJson($"/management/library/resources/{_id}/browser-files?pageSize=3");
        Assert.Equal(3, first["items"]!.Count());
        Assert.True(first["hasMore"]!.Value<bool>());
        var second = await _client.GetJson($"/management/library/resources/{_id}/browser-files?offset=3&pageSize=3");
        var names = first["items"]!.Concat(second["items"]!).Select(i => i["displayName"]!.Value<string>()).Order();
        Assert.Equal(["a.mp4", "b.mp3", "c.txt", "d.jpg"], names);
        Assert.False(second["hasMore"]!.Value<bool>());
        // An unknown scope is BadRequest and an unknown resource id is NotFound.
        Assert.Equal(HttpStatusCode.BadRequest, (await _client.GetAsync($"/management/library/resources/{_id}/browser-files?scope=nope")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await _client.GetAsync("/management/library/resources/999/browser-files")).StatusCode);
    }

    [Fact]
    public async Task Plays_a_listed_file_and_refuses_one_not_listed()
    {
        var listing = await _client.GetJson($"/management/library/resources/{_id}/browser-files");
        // The key is taken from the listing rather than built, and with origin=Filename it streams
        // back the file's exact bytes.
        var key = listing["items"]!.First(i => i["displayName"]!.Value<string>() == "a.mp4")["key"]!.Value<string>();
        var played = await _client.GetByteArrayAsync($"/management/library/resources/{_id}/media?key={Uri.EscapeDataString(key!)}&origin=Filename");
        Assert.Equal(File.ReadAllBytes(Path.Combine(_folder, "a.mp4")), played);

        var outside = Path.Combine(_factory.Root, "other.mp4");
        File.WriteAllText(outside, "x");
        // A real file outside the resource folder, passed straight in as the key, is answered
        // NotFound.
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
        // b.mp3 passes the fallback check with origin=Filename but fails without origin, so the
        // answer depends on origin as well as file type.
        Assert.True((await _client.GetJson($"/management/library/resources/{_id}/native-fallback?key={media}&origin=Filename"))["result"]!.Value<bool>());
        Assert.False((await _client.GetJson($"/management/library/resources/{_id}/native-fallback?key={media}"))["result"]!.Value<bool>());
    }

    [Fact]
    public async Task Uploads_an_attachment_into_the_resource_folder()
    {
        // The base64 of hello is decoded and written into the resource folder under the given file
        // name.
        var body = new { fileName = "notes.txt", base64 = Convert.ToBase64String("hello"u8.ToArray()) };
        var response = await _client.PostAsJsonAsync($"/management/library/resources/{_id}/attachment", body);
        response.EnsureSuccessStatusCode();
        Assert.Equal("hello", File.ReadAllText(Path.Combine(_folder, "notes.txt")));

        // An empty file name and a body that is not valid base64 are both BadRequest; an unknown
        // resource is NotFound.
        Assert.Equal(HttpStatusCode.BadRequest, (await _client.PostAsJsonAsync($"/management/library/resources/{_id}/attachment", new { fileName = "", body.base64 })).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await _client.PostAsJsonAsync($"/management/library/resources/{_id}/attachment", new { body.fileName, base64 = "not base64!" })).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await _client.PostAsJsonAsync("/management/library/resources/999/attachment", body)).StatusCode);
    }

    [Fact]
    public async Task Uploads_a_torrent_as_an_acquisition_the_bittorrent_manager_runs()
    {
        // The torrent's files already exist under torrent-data/present with the lengths it
        // declares, 5 and 3 bytes, so this upload completes.
        var files = Directory.CreateDirectory(Path.Combine(_folder, "torrent-data", "present")).FullName;
        File.WriteAllText(Path.Combine(files, "a.mp4"), "12345");
        File.WriteAllText(Path.Combine(files, "b.mp3"), "123");
        var torrent = Torrent("present");
        var task = await SettledUpload(torrent);
        // The task is tied to this resource and its folder, and its LeadValue is a path to a
        // stored copy of the uploaded torrent bytes.
        Assert.Equal((_id, _folder, AcquisitionStatus.Completed), (task.ResourceId, task.TargetDirectory, task.Status));
        Assert.Equal(torrent, File.ReadAllBytes(task.LeadValue!));
        var job = Assert.Single(await _factory.Services.GetRequiredService<IBtDownloadManager>().ListAsync());
        Assert.Equal(BtDownloadStatus.Completed, job.Status);
        // The finished job lists the existing files in torrent order.
        Assert.Equal([Path.Combine(files, "a.mp4"), Path.Combine(files, "b.mp3")], job.Files);

        // A torrent named absent has no files on disk, and its task fails with an error about no
        // BitTorrent engine.
        var failed = await SettledUpload(Torrent("absent"));
        Assert.Equal(AcquisitionStatus.Failed, failed.Status);
        Assert.Contains("no BitTorrent engine", failed.Error);
    }

    /// <summary>A bencoded torrent of two files, a.mp4 (5 bytes) and b.mp3 (3 bytes), in a folder of that name.</summary>
    private static byte[] Torrent(string name) => Encoding.UTF8.GetBytes(
        $"d4:infod5:filesld6:lengthi5e4:pathl5:a.mp4eed6:lengthi3e4:pathl5:b.mp3eee4:name{name.Length}:{name}ee");

    /// <summary>
    /// Uploads the torrent, reads the new task id from data, then polls the database;
    /// SingleOrDefault yields null until the task is Completed or Failed, which keeps Eventually
    /// waiting.
    /// </summary>
    private async Task<AcquisitionTaskDbModel> SettledUpload(byte[] torrent)
    {
        var response = await _client.PostAsJsonAsync($"/management/library/resources/{_id}/torrent",
            new { fileName = "a.torrent", base64 = Convert.ToBase64String(torrent) });
        var taskId = (await response.Json())["data"]!.Value<int>();
        return await TestHelpers.Eventually(() => Task.FromResult(_factory.Db(db => db.AcquisitionTasks.SingleOrDefault(t =>
            t.Id == taskId && (t.Status == AcquisitionStatus.Completed || t.Status == AcquisitionStatus.Failed)))), "The acquisition did not settle.");
    }
}
