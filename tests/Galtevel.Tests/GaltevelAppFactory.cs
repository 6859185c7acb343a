using System.Net;
using System.Net.Http.Json;
using Galtevel.Abstractions.Models.Db;
using Galtevel.Infrastructures.Components.App;
using Galtevel.Infrastructures.Components.App.Profiles;
using Galtevel.RenviRix.Business;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Newtonsoft.Json.Linq;

// The factory points the program at its folders through process-wide environment variables, so
// the test classes run one after another.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Galtevel.Tests;

/// <summary>
/// The program from its own entry point, with its own data directory and workspace registry in a
/// temporary folder that is deleted afterwards.
/// </summary>
public sealed class GaltevelAppFactory : WebApplicationFactory<Galtevel.App.Program>
{
    /// <summary>The key of the one device paired by <see cref="PairDevice"/>.</summary>
    public const string DeviceKey = "AAECAwQFBgcICQoLDA0ODxAREhMUFRYXGBkaGxwdHh8";

    /// <summary>A request carrying this header reaches a <see cref="WithRemoteCallers"/> app from another machine.</summary>
    public const string RemoteHeader = "X-Test-Remote-Address";

    private readonly TempRoot? _ownedRoot;

    /// <summary>With a root the factory starts on that folder and leaves it in place when disposed.</summary>
    public GaltevelAppFactory(string? root = null)
    {
        if (root == null) _ownedRoot = new TempRoot();
        Root = root ?? _ownedRoot!.Folder;
        DataDirectory = Path.Combine(Root, "data");
        RegistryDirectory = Path.Combine(Root, "registry");
        Environment.SetEnvironmentVariable(AppDataLocator.EnvironmentVariable, DataDirectory);
        Environment.SetEnvironmentVariable(DesktopProfileRegistry.EnvironmentVariable, RegistryDirectory);
    }

    public string Root { get; }
    public string DataDirectory { get; }
    public string RegistryDirectory { get; }

    /// <summary>Pairs one device, as the README says: listed with its key in remote-access/devices.json.</summary>
    public void PairDevice(string id, bool manager = false)
    {
        Directory.CreateDirectory(Path.Combine(DataDirectory, "remote-access"));
        File.WriteAllText(Path.Combine(DataDirectory, "remote-access", "devices.json"),
            $$"""[{ "id": "{{id}}", "name": "{{id}}", "key": "{{DeviceKey}}", "manager": {{(manager ? "true" : "false")}} }]""");
    }

    /// <summary>
    /// The program seeing a request that carries <see cref="RemoteHeader"/> as one from
    /// another machine (a documentation-range address, never called); other requests stay loopback.
    /// </summary>
    public WebApplicationFactory<Galtevel.App.Program> WithRemoteCallers() =>
        WithWebHostBuilder(b => b.ConfigureServices(s => s.AddSingleton<IStartupFilter, RemoteCaller>()));

    private sealed class RemoteCaller : IStartupFilter
    {
        public Action<IApplicationBuilder> Configure(Action<IApplicationBuilder> next) => app =>
        {
            app.Use((context, nextMiddleware) =>
            {
                if (context.Request.Headers.ContainsKey(RemoteHeader))
                    context.Connection.RemoteIpAddress = IPAddress.Parse("192.0.2.10");
                return nextMiddleware(context);
            });
            next(app);
        };
    }

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        if (disposing)
        {
            SqliteConnection.ClearAllPools();
            _ownedRoot?.Dispose();
        }
    }
}

/// <summary>A temporary folder for a program's data, deleted (with the program's pooled connections closed) on dispose.</summary>
public sealed class TempRoot : IDisposable
{
    public string Folder { get; } = Directory.CreateTempSubdirectory("galtevel-tests-").FullName;

    public void Dispose()
    {
        SqliteConnection.ClearAllPools();
        try { Directory.Delete(Folder, true); } catch (IOException) { }
    }
}

/// <summary>An outside website on 127.0.0.1 with a free port, answering as the routes mapped on it say.</summary>
public sealed class LoopbackServer : IDisposable
{
    private readonly WebApplication _app;

    public LoopbackServer(Action<WebApplication> map)
    {
        _app = WebApplication.CreateBuilder().Build();
        _app.Urls.Add("http://127.0.0.1:0");
        map(_app);
        _app.Start();
        Origin = _app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
    }

    /// <summary>The scheme, host and port, without a trailing slash.</summary>
    public string Origin { get; }

    public void Dispose()
    {
        _app.StopAsync().GetAwaiter().GetResult();
        ((IDisposable) _app).Dispose();
    }
}

public static class TestHelpers
{
    public static async Task<JObject> Json(this HttpResponseMessage response) =>
        JObject.Parse(await response.Content.ReadAsStringAsync());

    /// <summary>The answer of a GET, which must succeed.</summary>
    public static async Task<JObject> GetJson(this HttpClient client, string url) => JObject.Parse(await client.GetStringAsync(url));

    public static async Task<JObject> PostJson(this HttpClient client, string url, object? body = null) =>
        await (await (body == null ? client.PostAsync(url, null) : client.PostAsJsonAsync(url, body))).Json();

    /// <summary>A client whose calls reach a <see cref="GaltevelAppFactory.WithRemoteCallers"/> app as from another machine.</summary>
    public static HttpClient CreateRemoteClient(this WebApplicationFactory<Galtevel.App.Program> app)
    {
        var client = app.CreateClient();
        client.DefaultRequestHeaders.Add(GaltevelAppFactory.RemoteHeader, "yes");
        return client;
    }

    /// <summary>Works on the program's database in a scope of its own.</summary>
    public static T Db<T>(this WebApplicationFactory<Galtevel.App.Program> app, Func<GaltevelDbContext, T> work)
    {
        using var scope = app.Services.CreateScope();
        return work(scope.ServiceProvider.GetRequiredService<GaltevelDbContext>());
    }

    public static void Db(this WebApplicationFactory<Galtevel.App.Program> app, Action<GaltevelDbContext> work) =>
        app.Db(db => { work(db); return 0; });

    /// <summary>One resource row a folder; their ids in the same order.</summary>
    public static int[] SeedResources(this WebApplicationFactory<Galtevel.App.Program> app, params string[] folders) => app.Db(db =>
    {
        var rows = folders.Select(f => new ResourceDbModel { Path = f, CreatedAt = DateTime.UtcNow, UpdatedAt = DateTime.UtcNow }).ToList();
        db.Resources.AddRange(rows);
        db.SaveChanges();
        return rows.Select(r => r.Id).ToArray();
    });

    /// <summary>Reads until the answer is not null; 30 seconds at most.</summary>
    public static async Task<T> Eventually<T>(Func<Task<T?>> read, string what) where T : class
    {
        for (var deadline = DateTime.UtcNow.AddSeconds(30); DateTime.UtcNow < deadline; await Task.Delay(100))
            if (await read() is { } value)
                return value;
        throw new TimeoutException(what);
    }
}
