using System.Net;
using Galtevel.Abstractions.Models.Db;
using Galtevel.RenviRix.Business;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Galtevel.Tests;

/// <summary>
/// Two instances: a device listening on a real port of 127.0.0.1, and a manager paired to it as the
/// README says (the device lists the manager in remote-access/devices.json, the manager lists the
/// device in remote-access/managed-servers.json).
/// </summary>
public sealed class FederationManagerTests : IDisposable
{
    private const string Key = "AAECAwQFBgcICQoLDA0ODxAREhMUFRYXGBkaGxwdHh8";
    private readonly GaltevelAppFactory _device = new();
    private readonly GaltevelAppFactory _manager;
    private readonly HttpClient _deviceClient;
    private readonly HttpClient _client;
    private readonly string _library;
    private readonly string _serverId;

    public FederationManagerTests()
    {
        _device.UseKestrel(0);
        _device.StartServer();
        _deviceClient = _device.CreateClient();
        _library = Path.Combine(_device.Root, "library");
        using (var scope = _device.Services.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<GaltevelDbContext>();
            foreach (var folder in new[] { "x/A", "y/B" })
                db.Resources.Add(new ResourceDbModel { Path = Path.Combine(_library, folder), CreatedAt = DateTime.UtcNow, UpdatedAt = DateTime.UtcNow });
            db.SaveChanges();
        }
        Directory.CreateDirectory(Path.Combine(_device.DataDirectory, "remote-access"));
        File.WriteAllText(Path.Combine(_device.DataDirectory, "remote-access", "devices.json"),
            $$"""[{ "id": "manager", "name": "Manager", "key": "{{Key}}", "manager": true }]""");
        _serverId = JObject.Parse(_deviceClient.GetStringAsync("/management/library/info").Result)["serverId"]!.Value<string>()!;

        _manager = new GaltevelAppFactory();
        Directory.CreateDirectory(Path.Combine(_manager.DataDirectory, "remote-access"));
        File.WriteAllText(Path.Combine(_manager.DataDirectory, "remote-access", "managed-servers.json"),
            $$"""[{ "serverId": "{{_serverId}}", "name": "Device", "address": "{{_deviceClient.BaseAddress}}", "deviceId": "manager", "key": "{{Key}}" }]""");
        _client = _manager.CreateClient();
    }

    public void Dispose()
    {
        _client.Dispose();
        _deviceClient.Dispose();
        _manager.Dispose();
        _device.Dispose();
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
}
