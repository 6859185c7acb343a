using Galtevel.Infrastructures.Components.App;
using Galtevel.Modules.RemoteAccess.Abstractions.Models;

namespace Galtevel.Service.Components.RemoteAccess;

public static class ServiceSelfDescription
{
    /// <summary>
    /// Headless when started headless, or when the composition has no managed-server service (a
    /// managed device); otherwise the desktop program.
    /// </summary>
    public static ServerKind KindOf(AppRuntimeMode mode, bool managesServers) =>
        mode == AppRuntimeMode.Headless || !managesServers ? ServerKind.Headless : ServerKind.Desktop;
}
