using System.Text.Json.Serialization;

namespace Galtevel.Modules.RemoteAccess.Abstractions.Models;

/// <summary>Written by name in the pairing file.</summary>
[JsonConverter(typeof(JsonStringEnumConverter<ManagedServerState>))]
public enum ManagedServerState
{
    Active = 1,
    /// <summary>The device refused this manager (its pairing was removed there).</summary>
    Denied,
    /// <summary>Management of the device is suspended on this side.</summary>
    Locked
}

/// <summary>A device this instance manages: its node id, display name, base address and state.</summary>
public sealed record ManagedServerView(string ServerId, string Name, string Address, ManagedServerState State);

public sealed record ManagedServersView(IReadOnlyList<ManagedServerView> Servers);

/// <summary>A managed device's answer to one request: status code, content type and body text.</summary>
public sealed record ManagedServerResponse(int StatusCode, string? ContentType, string Body);
