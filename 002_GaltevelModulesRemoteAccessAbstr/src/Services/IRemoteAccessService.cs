using Galtevel.Modules.RemoteAccess.Abstractions.Models;

namespace Galtevel.Modules.RemoteAccess.Abstractions.Services;

/// <summary>The addresses other devices reach this instance at.</summary>
public interface IRemoteAccessService
{
    /// <summary>The address shown to a device that pairs, or null while the service listens on none it can reach.</summary>
    string? GetAdvertisedAddress();

    IReadOnlyList<RemoteAccessAddress> GetReachableAddresses();
}
