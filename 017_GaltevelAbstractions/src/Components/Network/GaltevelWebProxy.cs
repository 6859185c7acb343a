using System.Net;
using Galtevel.RenviRix.Models.Constants;

namespace Galtevel.Abstractions.Components.Network;

/// <summary>
/// The program's outbound proxy: the system's proxy settings (on Linux the http_proxy, https_proxy
/// and no_proxy variables). No per-tool proxy settings exist, so every download tool and site
/// goes through this same policy.
/// </summary>
public sealed class GaltevelWebProxy : IWebProxy
{
    private readonly IWebProxy _system = HttpClient.DefaultProxy;

    public ICredentials? Credentials
    {
        get => _system.Credentials;
        set => _system.Credentials = value;
    }

    public Uri? GetProxy(Uri destination) => _system.GetProxy(destination);

    public bool IsBypassed(Uri host) => _system.IsBypassed(host);

    /// <summary>The proxy a download tool uses for a site.</summary>
    public IWebProxy ForDownloadTool(string tool, ThirdPartyId site) => this;
}
