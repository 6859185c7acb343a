/*
 * Runs the post parser against a loopback server that plays both the forum, serving one fixed post
 * page, and the chat-completions endpoint, which records every request body and always answers
 * with the fixed JSON in Answer. The constructor starts that server, writes option files that
 * point the forum base URL and the AI endpoint at it, then seeds two pending parser tasks whose
 * links differ only in tid. The tests list and group the tasks, run the parser through start,
 * pause and stop, and delete tasks by link within one source.
 */
using System.Net.Http.Json;
using Galtevel.Abstractions.Models.Domain.Constants;
using Galtevel.RenviRix.Business.Components.PostParser.Models.Db;
using Galtevel.RenviRix.Business.Components.PostParser.Models.Domain.Constants;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Galtevel.Tests;

/// <summary>
/// Two parser tasks for posts of a forum served on 127.0.0.1, beside an OpenAI-compatible
/// chat-completions endpoint that answers with the download information.
/// </summary>
public sealed class PostParserTests : IDisposable
{
    /// <summary>
    /// A subject, a body holding a download link and code, a buy-topic link with a price, and one
    /// reply; the parsed title, the purchaseRequired reason and the download info are checked
    /// against this page.
    /// </summary>
    private const string Page = """
        <html><head><title>Forum</title></head><body><span id="sp_balance">50</span>
        <h1 id="subject_tpc">Sample game</h1>
        <div id="read_tpc">Download: https://pan.example/s/abc code x1y2
          <div>此帖售价 5 SP币 <a href="job.php?action=buytopic&amp;tid=1&amp;pid=tpc&amp;verify=v">购买</a></div></div>
        <div id="read_7" data-author="reader">Thanks</div></body></html>
        """;

    /// <summary>
    /// The fixed model reply, sent as the assistant message content; its single resource is what
    /// ends up in DownloadInfo.
    /// </summary>
    private const string Answer = """{"title":"Sample game","isComplete":true,"availability":{"status":"available","evidence":[]},"resources":[{"link":"https://pan.example/s/abc","code":"x1y2"}],"contentReadiness":{"decisions":[{"blockId":"0:0","relevance":"required","purpose":"download"}]}}""";

    private readonly GaltevelAppFactory _factory = new();
    /// <summary>
    /// Request bodies seen by the fake completions endpoint; they are added on server threads and
    /// read by the test, so every access locks the list.
    /// </summary>
    private readonly List<string> _prompts = [];
    private readonly LoopbackServer _outside;
    private readonly HttpClient _client;
    private readonly string _link1, _link2;

    public PostParserTests()
    {
        _outside = new LoopbackServer(app =>
        {
            app.MapGet("/read.php", () => Results.Content(Page, "text/html"));
            app.MapPost("/v1/chat/completions", async (HttpRequest request) =>
            {
                var prompt = await new StreamReader(request.Body).ReadToEndAsync();
                lock (_prompts) _prompts.Add(prompt);
                return Results.Json(new
                {
                    id = "c1", @object = "chat.completion", created = 1, model = "test",
                    choices = new[] { new { index = 0, message = new { role = "assistant", content = Answer }, finish_reason = "stop" } },
                    usage = new { prompt_tokens = 1, completion_tokens = 1, total_tokens = 2 }
                });
            });
        });
        var address = _outside.Origin;
        // The option files are written before CreateClient, so they already exist when the app
        // starts.
        var options = Directory.CreateDirectory(Path.Combine(_factory.DataDirectory, "options")).FullName;
        File.WriteAllText(Path.Combine(options, "SoulPlusOptions.json"), $$"""{"BaseUrl":"{{address}}"}""");
        File.WriteAllText(Path.Combine(options, "AiOptions.json"), $$"""{"Endpoint":"{{address}}/v1","Model":"test","ApiKey":"k"}""");
        // Both links share the loopback origin and read.php path; the keyword search and the
        // grouping tell them apart by tid-1 and tid-2.
        _link1 = $"{address}/read.php?tid-1.html";
        _link2 = $"{address}/read.php?tid-2.html";
        _client = _factory.CreateClient();
        _factory.Db(db =>
        {
            foreach (var link in new[] { _link1, _link2 })
                db.PostParserTasks.Add(new PostParserTaskDbModel { Source = PostParserSource.SoulPlus, Link = link, CreatedAt = DateTime.Now });
            db.SaveChanges();
        });
    }

    public void Dispose()
    {
        _client.Dispose();
        _factory.Dispose();
        _outside.Dispose();
    }

    /// <summary>
    /// Sends no content when body is null, as the start, pause and stop calls do.
    /// </summary>
    private Task<HttpResponseMessage> Post(string url, object? body = null) =>
        _client.PostAsync(url, body == null ? null : JsonContent.Create(body));

    [Fact]
    public async Task Lists_and_groups_tasks()
    {
        var tasks = await _client.GetJson("/post-parser/tasks");
        // Tasks come back in seeding order, and both start in the pending group.
        Assert.Equal([_link1, _link2], tasks["data"]!.Select(t => t["link"]!.Value<string>()));
        Assert.All(tasks["data"]!, t => Assert.Equal("pending", t["group"]!.Value<string>()));
        Assert.Single((await _client.GetJson("/post-parser/tasks?keyword=tid-2"))["data"]!);
        // Grouping yields a JSON object keyed by link, each holding that link's tasks, one apiece
        // here.
        var grouped = (JObject)(await _client.GetJson("/post-parser/tasks/grouped-by-link"))["data"]!;
        Assert.Equal([_link1, _link2], grouped.Properties().Select(p => p.Name));
        Assert.Single(grouped[_link1]!);
    }

    [Fact]
    public async Task Parses_a_task_with_the_llm_then_pauses_and_stops()
    {
        (await Post("/post-parser/start")).EnsureSuccessStatusCode();
        // Parsing runs in the background after start, so the test waits until some task's
        // parsingState is complete.
        var parsed = await TestHelpers.Eventually(async () =>
            (await _client.GetJson("/post-parser/tasks"))["data"]!.FirstOrDefault(t => t["parsingState"]!.Value<string>() == "complete"), "No task was parsed.");
        Assert.Equal("Sample game", parsed["title"]!.Value<string>());
        Assert.Contains("purchaseRequired", parsed["attentionReasons"]!.Values<string>());
        Assert.Contains("https://pan.example/s/abc", parsed["results"]!["DownloadInfo"]!.Value<string>());
        // The prompt sent to the model held the page's download host and the source name.
        lock (_prompts) Assert.Contains(_prompts, p => p.Contains("pan.example") && p.Contains("SoulPlus"));

        (await Post("/post-parser/pause")).EnsureSuccessStatusCode();
        // After pause the status reads Paused and its log holds a Parsed task entry; stop then
        // moves it to Cancelled.
        var status = (await _client.GetJson("/post-parser/status"))["data"]!;
        Assert.Equal((int)BTaskStatus.Paused, status["status"]!.Value<int>());
        Assert.Contains(status["log"]!, l => l.Value<string>()!.Contains("Parsed task"));
        (await Post("/post-parser/stop")).EnsureSuccessStatusCode();
        Assert.Equal((int)BTaskStatus.Cancelled, (await _client.GetJson("/post-parser/status"))["data"]!["status"]!.Value<int>());
    }

    [Fact]
    public async Task Deletes_tasks_by_link_of_one_source()
    {
        (await Post("/post-parser/tasks/delete-by-links", new { source = 1, links = Array.Empty<string>() })).EnsureSuccessStatusCode();
        (await Post("/post-parser/tasks/delete-by-links", new { source = 2, links = new[] { _link1 } })).EnsureSuccessStatusCode();
        // Neither an empty link list nor _link1 under source 2 removes anything; only the same
        // link under source 1, the source the tasks were seeded with, deletes it.
        Assert.Equal(2, (await _client.GetJson("/post-parser/tasks"))["data"]!.Count());
        (await Post("/post-parser/tasks/delete-by-links", new { source = 1, links = new[] { _link1 } })).EnsureSuccessStatusCode();
        Assert.Equal([_link2], (await _client.GetJson("/post-parser/tasks"))["data"]!.Select(t => t["link"]!.Value<string>()));
    }
}
