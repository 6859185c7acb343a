using Galtevel.Modules.Federation.Security;
using Galtevel.Service.Components.RemoteAccess;
using Microsoft.AspNetCore.Http;

namespace Galtevel.Service.Components.Federation;

/// <summary>
/// Lets the owner's federation administration routes ([FederationEndpoint(Management)]) answer only
/// this machine's own UI: a caller from the service's own origin. RemoteAccessMiddleware, which runs
/// before it, has already refused these routes to every restricted caller.
/// </summary>
public sealed class FederationAdministrationMiddleware(RequestDelegate next)
{
    /// <summary>
    /// True when the Origin header is the request's own scheme and host, or, without an Origin, when
    /// Sec-Fetch-Site is absent, "same-origin" or "none" (not a page of another site).
    /// </summary>
    public static bool IsOwnOrigin(HttpContext context)
    {
        var request = context.Request;
        var origin = request.Headers.Origin.ToString();
        if (origin.Length == 0) return request.Headers["Sec-Fetch-Site"].ToString() is "" or "same-origin" or "none";
        return string.Equals(origin, $"{request.Scheme}://{request.Host}", StringComparison.OrdinalIgnoreCase);
    }

    public Task InvokeAsync(HttpContext context)
    {
        if (context.GetKind() == FederationEndpointKind.Management && !IsOwnOrigin(context))
        {
            context.Response.StatusCode = StatusCodes.Status403Forbidden;
            return Task.CompletedTask;
        }
        return next(context);
    }
}
