/*
 * Decides per request whether the instance password lets it reach the rest of the pipeline.
 * Bootstrap files, protocol and pairing endpoints, and CORS preflights skip the gate. Other
 * requests get their admission from InstanceAccessSessions.Read, and a loopback or local-IPC
 * request carrying a device signature may first be authenticated as a paired device. The admission
 * and the paired flag are stored in HttpContext.Items, where MatchesHttpsSessionOrigin and
 * InstanceAccessSessions.IssueSession read them later. Unpaired requests get 401 while locked,
 * except on /access/session, and 403 while unlocked when their origin is not accepted.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Galtevel.Modules.Federation.Security;
using Galtevel.Modules.RemoteAccess.Components.Pairing;
using Galtevel.Service.Components.OAuth;
using Galtevel.Service.Components.RemoteAccess;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Primitives;

namespace Galtevel.Service.Components.Access;

/// <summary>
/// Gates requests behind the instance access password. Bootstrap assets, protocol endpoints,
/// CORS preflights and paired remote devices pass through without an unlocked session.
/// </summary>
public sealed class InstanceAccessMiddleware(RequestDelegate next)
{
    /// <summary>
    /// Sent with the value "PasswordRequired" on every 401 this middleware writes, so a client can
    /// tell a password lock apart from other 401s.
    /// </summary>
    internal const string ChallengeHeader = "X-Galtevel-Access";
    /// <summary>
    /// Item key holding the request's Admission; it is set in InvokeAsync before any later handler
    /// runs.
    /// </summary>
    internal static readonly object AdmissionKey = new();
    /// <summary>
    /// Item key set to true for paired requests; IssueSession checks it and issues no cookie for
    /// them.
    /// </summary>
    internal static readonly object DeviceKey = new();

    internal static bool MatchesHttpsSessionOrigin(HttpContext context)
    {
        var origin = context.Items[AdmissionKey] is InstanceAccessSessions.Admission admission
            ? admission.HttpsOrigin
            : null;
        return origin is not null && string.Equals(origin, context.Request.Headers.Origin.ToString(), StringComparison.OrdinalIgnoreCase) &&
               string.Equals(origin, $"https://{context.Request.Host}", StringComparison.OrdinalIgnoreCase) &&
               context.Request.Headers["Sec-Fetch-Site"].ToString() is "" or "same-origin";
    }

    public async Task InvokeAsync(HttpContext context, InstanceAccessSessions sessions)
    {
        var request = context.Request;
        // A preflight is recognised by OPTIONS plus Access-Control-Request-Method; a bare OPTIONS
        // request still goes through the gate.
        if (IsBootstrapAsset(request) || IsProtocolEndpoint(context) ||
            (HttpMethods.IsOptions(request.Method) && request.Headers.ContainsKey("Access-Control-Request-Method")))
        {
            await next(context);
            return;
        }

        var admission = sessions.Read(request);
        var paired = context.GetRemoteAccessContext()?.IsPaired == true;
        // Device authentication is tried only for unpaired requests, only when a password exists,
        // only over loopback or local IPC, and only when the Authorization header parses as a
        // signature or the query has a "bkbt" key.
        if (!paired && admission.State != "open" &&
            (context.GetRemoteAccessContext()?.IsLoopback == true || context.GetKind() == FederationEndpointKind.LocalIpc) &&
            (RemoteRequestSignature.TryParseHeader(request.Headers.Authorization.ToString()) is not null || request.Query.ContainsKey("bkbt")))
        {
            var result = await RemoteAccessMiddleware.AuthenticateAsync(context, context.RequestServices.GetRequiredService<RemoteDeviceAuthenticator>());
            paired = result.Outcome == DeviceAuthOutcome.Authenticated;
            // The remote context is replaced by a copy carrying the authenticated device, and only
            // when a context already exists.
            if (paired && context.GetRemoteAccessContext() is { } remote)
                context.SetRemoteAccessContext(remote with { Device = result.Device });
        }

        if (paired) context.Items[DeviceKey] = true;

        context.Items[AdmissionKey] = admission;
        // The OnStarting callback runs just before headers go out, so its Cache-Control overwrites
        // any value set by later handlers.
        if (admission.State != "open" || request.Path.StartsWithSegments("/access"))
            context.Response.OnStarting(() =>
            {
                context.Response.Headers.CacheControl = "private, no-store";
                return Task.CompletedTask;
            });
        // These three methods on /access/session are exempt from the 401 below, so this endpoint
        // stays reachable while locked.
        var passwordReset = request.Path == "/access/session" && (HttpMethods.IsGet(request.Method) || HttpMethods.IsPost(request.Method) || HttpMethods.IsDelete(request.Method));
        // "locked" only occurs when a hash exists; with no hash the state is "open" and the
        // request passes.
        if (!paired && !passwordReset && admission.State == "locked")
        {
            context.Response.StatusCode = StatusCodes.Status401Unauthorized;
            context.Response.Headers[ChallengeHeader] = "PasswordRequired";
            // Expose the challenge header to a trusted dev-server origin.
            var cors = context.RequestServices.GetRequiredService<ServiceCorsOrigins>();
            var origin = (string)request.Headers.Origin;
            if (cors.TrustsDevServer && ServiceCorsOrigins.DevServerOrigins.Contains(origin, StringComparer.Ordinal))
            {
                context.Response.Headers.AccessControlAllowOrigin = origin;
                context.Response.Headers.AccessControlAllowCredentials = "true";
                context.Response.Headers.AccessControlExposeHeaders = ChallengeHeader;
            }
            // The JSON body repeats the challenge so clients that cannot read the header still see
            // it.
            await context.Response.WriteAsJsonAsync(new { Code = 401, Message = "PasswordRequired" });
            return;
        }

        if (!paired && admission.State == "unlocked")
        {
            var sameSiteHttpsUi = MatchesHttpsSessionOrigin(context);
            // Because && binds tighter than ||, the request is refused when neither origin check
            // passes, or when it is same-site with no Origin header at all.
            if (!OwnerUiOriginGuard.IsAllowed(context) && !sameSiteHttpsUi ||
                request.Headers["Sec-Fetch-Site"] == "same-site" && request.Headers.Origin.Count == 0)
            {
                context.Response.StatusCode = StatusCodes.Status403Forbidden;
                return;
            }
        }

        await next(context);
    }

    /// <summary>
    /// Only GET or HEAD qualify. For "/assets/app.js", asset is "/app.js" and the provider is asked
    /// for "assets/app.js". "/assets/a/b.js" fails the separator check, and without a SPA file
    /// provider the result is false.
    /// </summary>
    private static bool IsBootstrapAsset(HttpRequest request)
    {
        if (!HttpMethods.IsGet(request.Method) && !HttpMethods.IsHead(request.Method)) return false;
        if (request.Path.Value is "/" or "/index.html" or "/favicon.ico" or "/vite.svg") return true;
        if (!request.Path.StartsWithSegments("/assets", out var asset) || asset.Value is not { Length: > 1 } value) return false;
        if (value.AsSpan(1).IndexOfAny('/', '\\') >= 0 || value.Contains("..", StringComparison.Ordinal)) return false;
        return request.HttpContext.RequestServices.GetService<Microsoft.AspNetCore.SpaServices.StaticFiles.ISpaStaticFileProvider>()
            ?.FileProvider?.GetFileInfo("assets" + value).Exists == true;
    }

    /// <summary>
    /// Federation peer and pairing-bootstrap requests, OAuth callbacks, GET server-info and the
    /// three pairing POSTs pass without a session.
    /// </summary>
    private static bool IsProtocolEndpoint(HttpContext context)
    {
        var request = context.Request;
        return context.GetKind() is FederationEndpointKind.PeerHttp or FederationEndpointKind.RemotePairingBootstrap
               || OAuthProviderRegistry.IsCallbackRequest(request)
               || (HttpMethods.IsGet(request.Method) && request.Path == "/remote-access/server-info")
               || (HttpMethods.IsPost(request.Method) && request.Path.Value is "/remote-access/pair/code" or "/remote-access/pair/request" or "/remote-access/pair/claim");
    }
}
