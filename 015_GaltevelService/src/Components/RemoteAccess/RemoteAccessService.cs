using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Galtevel.Modules.RemoteAccess.Abstractions.Models;
using Galtevel.Modules.RemoteAccess.Abstractions.Services;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;

namespace Galtevel.Service.Components.RemoteAccess;

/// <summary>
/// The addresses the server listens on; a wildcard host (0.0.0.0, [::], * or +) stands for each IPv4
/// address of this machine's interfaces that are up. The advertised address is the first one that is
/// not loopback.
/// </summary>
public sealed class RemoteAccessService(IServer server) : IRemoteAccessService
{
    public string? GetAdvertisedAddress() =>
        GetReachableAddresses().Select(a => a.Url).FirstOrDefault(url => !IPAddress.TryParse(new Uri(url).Host.Trim('[', ']'), out var ip) || !IPAddress.IsLoopback(ip));

    public IReadOnlyList<RemoteAccessAddress> GetReachableAddresses() =>
        (server.Features.Get<IServerAddressesFeature>()?.Addresses ?? [])
        .SelectMany(Expand)
        .Select(url => new RemoteAccessAddress(url))
        .ToList();

    private static IEnumerable<string> Expand(string address)
    {
        var uri = new Uri(address.Replace("://*", "://0.0.0.0").Replace("://+", "://0.0.0.0"));
        var host = uri.Host.Trim('[', ']');
        if (!IPAddress.TryParse(host, out var ip) || !(ip.Equals(IPAddress.Any) || ip.Equals(IPAddress.IPv6Any)))
            return [uri.GetLeftPart(UriPartial.Authority)];
        return NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.OperationalStatus == OperationalStatus.Up)
            .SelectMany(n => n.GetIPProperties().UnicastAddresses)
            .Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork)
            .OrderBy(a => IPAddress.IsLoopback(a.Address))
            .Select(a => $"{uri.Scheme}://{a.Address}:{uri.Port}");
    }
}
