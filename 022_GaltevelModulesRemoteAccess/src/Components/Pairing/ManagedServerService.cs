using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Galtevel.Abstractions.Components.FileSystem;
using Galtevel.Infrastructures.Components.App;
using Galtevel.Modules.RemoteAccess.Abstractions.Models;
using Galtevel.Modules.RemoteAccess.Abstractions.Services;

namespace Galtevel.Modules.RemoteAccess.Components.Pairing;

/// <summary>
/// A device this instance manages: its node id, name and base address, and the id and key this
/// instance signs with there (the device keeps them as a manager in its devices.json).
/// </summary>
public sealed record ManagedServerPairing(string ServerId, string Name, string Address, string DeviceId, string Key,
    ManagedServerState State = ManagedServerState.Active);

/// <summary>
/// The managed devices kept in the data directory (remote-access/managed-servers.json, a JSON
/// array of pairings), read at each call so a pairing written there applies at once.
/// </summary>
public sealed class ManagedServerService(AppService app, IHttpClientFactory http) : IManagedServerService
{
    private string FilePath => AppDataStorage.RemoteAccess.GetPath(app.AppDataDirectory, "managed-servers.json");

    private IReadOnlyList<ManagedServerPairing> ReadPairings() => File.Exists(FilePath)
        ? JsonSerializer.Deserialize<List<ManagedServerPairing>>(File.ReadAllText(FilePath), JsonSerializerOptions.Web) ?? []
        : [];

    public Task<ManagedServersView> GetAsync(CancellationToken cancellationToken = default) =>
        Task.FromResult(new ManagedServersView(ReadPairings()
            .Select(p => new ManagedServerView(p.ServerId, p.Name, p.Address, p.State)).ToList()));

    public async Task<ManagedServerResponse> SendAsync(string serverId, HttpMethod method, string pathAndQuery, string? json,
        CancellationToken cancellationToken = default)
    {
        var pairing = ReadPairings().FirstOrDefault(p => p.ServerId == serverId)
                      ?? throw new KeyNotFoundException($"No managed device {serverId}.");
        var uri = new Uri(pairing.Address.TrimEnd('/') + pathAndQuery);
        var body = json ?? "";
        var ts = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var hash = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(body)));
        var signature = RemoteRequestSignature.Sign(pairing.Key,
            RemoteRequestSignature.Payload(method.Method, uri.PathAndQuery, ts, hash));
        using var request = new HttpRequestMessage(method, uri);
        if (json is not null) request.Content = new StringContent(json, Encoding.UTF8, "application/json");
        request.Headers.TryAddWithoutValidation("Authorization",
            $"{RemoteRequestSignature.Scheme} id={pairing.DeviceId},ts={ts},sig={signature}");
        using var client = http.CreateClient();
        using var response = await client.SendAsync(request, cancellationToken);
        return new ManagedServerResponse((int)response.StatusCode, response.Content.Headers.ContentType?.ToString(),
            await response.Content.ReadAsStringAsync(cancellationToken));
    }
}
