/*
 * Integration tests of the instance's access layers, run through GaltevelAppFactory. They cover
 * loopback versus remote callers, the optional password with its per-client sessions, HMAC-signed
 * requests from a paired device, and the MCP endpoint. Remote clients come from WithRemoteCallers.
 * Each test builds its own factory, so password and pairing state never carries over between
 * tests.
 */
using System.Buffers.Text;
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Galtevel.Tests;

/// <summary>The access gate, the remote access rules and MCP, each over the program's own pipeline.</summary>
public sealed class AccessTests
{
    /// <summary>
    /// The device must be paired before the client is made, so that requests signed with DeviceKey
    /// under the id "phone" verify.
    /// </summary>
    private static HttpClient PairedRemote(GaltevelAppFactory factory)
    {
        factory.PairDevice("phone");
        return factory.WithRemoteCallers().CreateRemoteClient();
    }

    /// <summary>Signs a request as the README says a paired device does.</summary>
    private static HttpRequestMessage Signed(HttpMethod method, string target, string key, string body = "")
    {
        // The signed text is the method, target, Unix-seconds timestamp and body hash joined by
        // newlines. The target includes the query, so it must match the sent path exactly.
        var ts = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // The body hash is lower-case hex and is computed even for an empty body, so GET requests
        // carry it too.
        var hash = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(body)));
        // The device key is base64url-decoded into HMAC-SHA256 key bytes, and the signature is
        // base64url-encoded.
        var sig = Base64Url.EncodeToString(HMACSHA256.HashData(Base64Url.DecodeFromChars(key), Encoding.UTF8.GetBytes($"{method}\n{target}\n{ts}\n{hash}")));
        var request = new HttpRequestMessage(method, target);
        // Content is attached only when there is a body; an empty body is still covered by the
        // hash above.
        if (body.Length > 0) request.Content = new StringContent(body, Encoding.UTF8, "application/json");
        // Added without validation, so the custom scheme and its comma-separated fields go out
        // exactly as written.
        request.Headers.TryAddWithoutValidation("Authorization", $"GaltevelDevice id=phone,ts={ts},sig={sig}");
        return request;
    }

    [Fact]
    public async Task Loopback_answers_and_a_remote_caller_reaches_only_remote_accessible_routes()
    {
        using var factory = new GaltevelAppFactory();
        var app = factory.WithRemoteCallers();
        using var local = app.CreateClient();
        // A loopback caller reaches both app routes and the UI hub's SignalR negotiate.
        Assert.Equal(HttpStatusCode.OK, (await local.GetAsync("/app/profiles")).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await local.PostAsync("/hub/ui/negotiate?negotiateVersion=1", null)).StatusCode);

        using var remote = app.CreateRemoteClient();
        var refused = await remote.GetAsync("/app/profiles");
        Assert.Equal(HttpStatusCode.Forbidden, refused.StatusCode);
        // The refusal names its reason in a response header rather than only in the status.
        Assert.Equal("NotRemoteAccessible", refused.Headers.GetValues("X-Galtevel-Remote-Access").Single());
        // The changelog route is open to remote callers, so the same remote client gets through.
        Assert.Equal(HttpStatusCode.OK, (await remote.GetAsync("/changelog/releases")).StatusCode);
    }

    [Fact]
    public async Task A_password_set_through_the_routes_gates_calls_and_hub_connections_until_unlocked()
    {
        using var factory = new GaltevelAppFactory();
        using var owner = factory.CreateClient();
        using var other = factory.CreateClient();
        // Setting the first password needs no current one, and the client that set it stays
        // unlocked.
        Assert.Equal(HttpStatusCode.OK, (await owner.PutAsJsonAsync("/access/password", new { replacement = "secret" })).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await owner.GetAsync("/changelog/releases")).StatusCode);

        // Each client from CreateClient keeps its own cookies, so the second client has no session
        // and is refused.
        var refused = await other.GetAsync("/changelog/releases");
        Assert.Equal(HttpStatusCode.Unauthorized, refused.StatusCode);
        Assert.Equal("PasswordRequired", refused.Headers.GetValues("X-Galtevel-Access").Single());
        Assert.Equal(HttpStatusCode.Unauthorized, (await other.PostAsync("/hub/ui/negotiate?negotiateVersion=1", null)).StatusCode);
        // The session route reports one of "locked", "unlocked" or "open" (no password set).
        Assert.Equal("locked", (await other.GetJson("/access/session"))["data"]!.Value<string>());

        Assert.Equal(HttpStatusCode.OK, (await other.PostAsJsonAsync("/access/session", new { password = "secret" })).StatusCode);
        Assert.Equal("unlocked", (await other.GetJson("/access/session"))["data"]!.Value<string>());
        Assert.Equal(HttpStatusCode.OK, (await other.GetAsync("/changelog/releases")).StatusCode);
        // Deleting the session locks this client again.
        await other.DeleteAsync("/access/session");
        Assert.Equal(HttpStatusCode.Unauthorized, (await other.GetAsync("/changelog/releases")).StatusCode);

        // A new password ends every session but the changer's; removing it opens the instance.
        await other.PostAsJsonAsync("/access/session", new { password = "secret" });
        // Changing the password requires the current one. The other client's earlier session ends
        // here, as the next assertion shows.
        Assert.Equal(HttpStatusCode.OK, (await owner.PutAsJsonAsync("/access/password", new { current = "secret", replacement = "other" })).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await other.GetAsync("/changelog/releases")).StatusCode);
        // Disabling also requires the current password; afterwards every client is let through.
        Assert.Equal(HttpStatusCode.OK, (await owner.PutAsJsonAsync("/access/password", new { current = "other", disable = true })).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await other.GetAsync("/changelog/releases")).StatusCode);
        Assert.Equal("open", (await other.GetJson("/access/session"))["data"]!.Value<string>());
    }

    [Fact]
    public async Task A_wrong_password_and_an_empty_new_password_are_refused_with_their_codes()
    {
        using var factory = new GaltevelAppFactory();
        using var client = factory.CreateClient();
        // A whitespace-only replacement counts as empty and is refused with InvalidNewPassword.
        var empty = await client.PutAsJsonAsync("/access/password", new { replacement = " " });
        Assert.Equal(HttpStatusCode.BadRequest, empty.StatusCode);
        Assert.Equal("InvalidNewPassword", (await empty.Json())["code"]!.Value<string>());

        await client.PutAsJsonAsync("/access/password", new { replacement = "secret" });
        var wrong = await client.PostAsJsonAsync("/access/session", new { password = "guess" });
        Assert.Equal(HttpStatusCode.Unauthorized, wrong.StatusCode);
        Assert.Equal("InvalidPassword", (await wrong.Json())["code"]!.Value<string>());
        // A wrong current password blocks a change with 401, just as it blocks unlocking.
        var wrongCurrent = await client.PutAsJsonAsync("/access/password", new { current = "guess", replacement = "other" });
        Assert.Equal(HttpStatusCode.Unauthorized, wrongCurrent.StatusCode);
    }

    [Fact]
    public async Task A_paired_devices_signed_request_passes_and_a_bad_signature_is_refused()
    {
        using var factory = new GaltevelAppFactory();
        using var remote = PairedRemote(factory);

        // The signature covers the query string, so this range query passes as signed.
        var passed = await remote.SendAsync(Signed(HttpMethod.Get, "/changelog/range?from=1.8.0&to=1.9.1", GaltevelAppFactory.DeviceKey));
        Assert.Equal(HttpStatusCode.OK, passed.StatusCode);
        // Signed with a key other than the paired DeviceKey, so the device id is known but the
        // signature does not verify.
        var forged = await remote.SendAsync(Signed(HttpMethod.Get, "/changelog/releases", Convert.ToBase64String(new byte[32]).TrimEnd('=')));
        Assert.Equal(HttpStatusCode.Unauthorized, forged.StatusCode);
        Assert.Equal("InvalidSignature", forged.Headers.GetValues("X-Galtevel-Remote-Access").Single());
    }

    [Fact]
    public async Task A_paired_devices_mcp_client_lists_the_tools_and_calls_them_under_their_routes_rules()
    {
        using var factory = new GaltevelAppFactory();
        using var client = PairedRemote(factory);
        string? session = null;
        var id = 0;

        // Sends one JSON-RPC message signed as the device. It numbers requests from 1, captures
        // Mcp-Session-Id from any response and sends it on every later call.
        async Task<JObject?> Rpc(string method, object? parameters, bool notification = false)
        {
            var message = new JObject { ["jsonrpc"] = "2.0", ["method"] = method };
            if (parameters is not null) message["params"] = JObject.FromObject(parameters);
            // Notifications carry no id and get no result to parse.
            if (!notification) message["id"] = ++id;
            var request = Signed(HttpMethod.Post, "/mcp?lang=zh", GaltevelAppFactory.DeviceKey, message.ToString());
            // The MCP streamable HTTP transport expects the client to accept both JSON and
            // server-sent events.
            request.Headers.Accept.ParseAdd("application/json");
            request.Headers.Accept.ParseAdd("text/event-stream");
            if (session is not null) request.Headers.Add("Mcp-Session-Id", session);
            var response = await client.SendAsync(request);
            Assert.True(response.IsSuccessStatusCode, $"{method}: {(int)response.StatusCode}");
            // The session id first arrives in the initialize response and is reused from then on.
            if (response.Headers.TryGetValues("Mcp-Session-Id", out var values)) session = values.Single();
            if (notification) return null;
            // Answers come as server-sent events; the data line holds the JSON-RPC response.
            var text = await response.Content.ReadAsStringAsync();
            // Takes the last "data:" line and strips its prefix before parsing it as the JSON-RPC
            // response.
            return JObject.Parse(text.Split('\n').Select(l => l.Trim()).Last(l => l.StartsWith("data:"))["data:".Length..]);
        }

        // initialize must come first and be followed by the initialized notification before tools
        // are listed or called.
        await Rpc("initialize", new { protocolVersion = "2025-06-18", capabilities = new { }, clientInfo = new { name = "test", version = "1" } });
        await Rpc("notifications/initialized", null, notification: true);

        var tools = (JArray)(await Rpc("tools/list", new { }))!["result"]!["tools"]!;
        var releases = tools.Single(t => t["name"]!.Value<string>() == "GetChangelogReleases");
        // Tool descriptions come back in the language requested by lang=zh.
        Assert.Contains("调用", releases["description"]!.Value<string>());

        var called = (await Rpc("tools/call", new { name = "GetChangelogReleases", arguments = new { } }))!["result"]!;
        Assert.False(called["isError"]?.Value<bool>() ?? false);
        // The tool's text content is the route's own JSON envelope, so data holds the route's
        // payload.
        var data = JObject.Parse(called["content"]![0]!["text"]!.Value<string>()!)["data"]!;
        Assert.Equal("1.9.1", data["latestVersion"]!.Value<string>());

        // The call runs as the device, so a route not open to remote callers refuses it.
        var local = (await Rpc("tools/call", new { name = "GetDesktopProfiles", arguments = new { } }))!["result"]!;
        // A route refusal comes back as a tool result with isError set, not as a JSON-RPC error.
        Assert.True(local["isError"]!.Value<bool>());
        Assert.Contains("NotRemoteAccessible", local["content"]![0]!["text"]!.Value<string>());

        var unknown = await Rpc("tools/call", new { name = "NoSuchTool", arguments = new { } });
        // An unknown tool name is a JSON-RPC error whose message names the tool.
        Assert.Contains("NoSuchTool", unknown!["error"]!["message"]!.Value<string>());
    }
}
