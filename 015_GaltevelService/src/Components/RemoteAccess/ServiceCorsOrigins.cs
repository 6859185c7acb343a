using Galtevel.Service.Components.Federation;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;

namespace Galtevel.Service.Components.RemoteAccess;

/// <summary>
/// Origins other than its own that the service answers across origins: the UI's dev server, trusted
/// only while the program runs in the Development environment.
/// </summary>
public sealed class ServiceCorsOrigins(IHostEnvironment environment)
{
    public static readonly string[] DevServerOrigins = ["http://localhost:5173", "http://127.0.0.1:5173"];

    public bool TrustsDevServer { get; } = environment.IsDevelopment();
}

/// <summary>Tells whether a request comes from the owner's UI: this service's own origin or the trusted dev server.</summary>
public static class OwnerUiOriginGuard
{
    public static bool IsAllowed(HttpContext context) =>
        FederationAdministrationMiddleware.IsOwnOrigin(context) ||
        context.RequestServices.GetRequiredService<ServiceCorsOrigins>().TrustsDevServer &&
        ServiceCorsOrigins.DevServerOrigins.Contains(context.Request.Headers.Origin.ToString(), StringComparer.Ordinal);
}
