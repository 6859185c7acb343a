using Galtevel.Modules.RemoteAccess.Abstractions.Models;

namespace Galtevel.Modules.RemoteAccess.Abstractions.Services;

/// <summary>The devices this instance manages, and signed requests to them.</summary>
public interface IManagedServerService
{
    Task<ManagedServersView> GetAsync(CancellationToken cancellationToken = default);

    /// <summary>Sends one request, signed with the pairing's key, to the device's path and query.</summary>
    Task<ManagedServerResponse> SendAsync(string serverId, HttpMethod method, string pathAndQuery, string? json,
        CancellationToken cancellationToken = default);
}
