using System.Net;
using System.Security.Cryptography;
using Galtevel.Modules.Federation.Security;
using Galtevel.Modules.RemoteAccess.Abstractions.Components;
using Galtevel.Modules.RemoteAccess.Components.Pairing;
using Galtevel.Service.Components.Federation;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;

namespace Galtevel.Service.Components.RemoteAccess;

/// <summary>
/// Who is calling: this machine (loopback), a paired device (Device), and whether it is
/// unrestricted.
/// </summary>
public sealed record RemoteAccessContext(bool IsLoopback, bool IsUnrestricted, PairedDevice? Device = null)
{
    public bool IsPaired => Device is not null;
}

public static class RemoteAccessHttpContextExtensions
{
    public static RemoteAccessContext? GetRemoteAccessContext(this HttpContext context) =>
        context.Features.Get<RemoteAccessContext>();

    public static void SetRemoteAccessContext(this HttpContext context, RemoteAccessContext remote) =>
        context.Features.Set(remote);

    /// <summary>The federation role of the route the request matched; None for every other route.</summary>
    public static FederationEndpointKind GetKind(this HttpContext context) =>
        context.GetEndpoint()?.Metadata.GetMetadata<FederationEndpointAttribute>()?.Kind ?? FederationEndpointKind.None;
}

/// <summary>
/// Sets the remote access context of every request and applies the remote access rules. A caller
/// with no remote address (in-process) or a loopback one is this machine and unrestricted. A signed
/// request, from any address, must come from a paired device. Any other caller is remote: it
/// reaches only [RemoteAccessible] routes and the peer and pairing federation routes; a remote
/// caller that is not paired must also name only servable paths in the route's PathParameters.
/// Runs after routing, so the matched route's attributes are known.
/// </summary>
public sealed class RemoteAccessMiddleware(RequestDelegate next)
{
    public const string RefusalHeader = "X-Galtevel-Remote-Access";
    private static readonly object InheritedDeviceKey = new();

    public async Task InvokeAsync(HttpContext context, RemoteDeviceAuthenticator authenticator, IMediaPathGuard pathGuard)
    {
        var address = context.Connection.RemoteIpAddress;
        var loopback = address is null || IPAddress.IsLoopback(address);
        var remote = new RemoteAccessContext(loopback, loopback);
        context.SetRemoteAccessContext(remote);
        // A tool call made over MCP carries its caller's device instead of a signature of its own.
        if (context.Items[InheritedDeviceKey] is PairedDevice inherited) Pair(context, inherited);
        else
        {
            var result = await AuthenticateAsync(context, authenticator);
            if (result.Outcome == DeviceAuthOutcome.Authenticated) Pair(context, result.Device!);
            else if (result.Outcome != DeviceAuthOutcome.Missing)
            {
                await RefuseAsync(context, StatusCodes.Status401Unauthorized, result.Outcome.ToString());
                return;
            }
        }

        remote = context.GetRemoteAccessContext()!;
        if (!remote.IsUnrestricted)
        {
            var rule = context.GetEndpoint()?.Metadata.GetMetadata<RemoteAccessibleAttribute>();
            var kind = context.GetKind();
            if (kind is not (FederationEndpointKind.PeerHttp or FederationEndpointKind.RemotePairingBootstrap) &&
                (rule?.Accessible != true || kind is FederationEndpointKind.Management or FederationEndpointKind.LocalIpc))
            {
                await RefuseAsync(context, StatusCodes.Status403Forbidden, "NotRemoteAccessible");
                return;
            }
            if (!remote.IsPaired && rule is not null)
                foreach (var name in rule.PathParameters)
                {
                    var path = context.GetRouteValue(name)?.ToString() ?? context.Request.Query[name].ToString();
                    if (!string.IsNullOrEmpty(path) && !await pathGuard.IsServableAsync(path, context.RequestAborted))
                    {
                        await RefuseAsync(context, StatusCodes.Status403Forbidden, "PathNotServable");
                        return;
                    }
                }
        }

        await next(context);
    }

    /// <summary>
    /// Checks the request's device signature over its method, raw path and query, timestamp and
    /// body; Missing when it carries none.
    /// </summary>
    internal static async Task<DeviceAuthResult> AuthenticateAsync(HttpContext context, RemoteDeviceAuthenticator authenticator)
    {
        var request = context.Request;
        var signature = RemoteRequestSignature.TryParseHeader(request.Headers.Authorization.ToString());
        if (signature is null) return new(DeviceAuthOutcome.Missing);
        // The body is buffered so the action can read it again after hashing.
        request.EnableBuffering();
        var body = Convert.ToHexStringLower(await SHA256.HashDataAsync(request.Body, context.RequestAborted));
        request.Body.Position = 0;
        var target = context.Features.Get<IHttpRequestFeature>()?.RawTarget is { Length: > 0 } raw
            ? raw
            : request.PathBase + request.Path + request.QueryString;
        return authenticator.Authenticate(signature, request.Method, target, body);
    }

    /// <summary>Lets an MCP tool call run as the device that made the MCP request.</summary>
    internal static void InheritMcpDevice(HttpContext outer, HttpContext child)
    {
        if (outer.GetRemoteAccessContext()?.Device is { } device) child.Items[InheritedDeviceKey] = device;
    }

    private static void Pair(HttpContext context, PairedDevice device)
    {
        context.SetRemoteAccessContext(context.GetRemoteAccessContext()! with { Device = device });
    }

    private static async Task RefuseAsync(HttpContext context, int status, string reason)
    {
        context.Response.StatusCode = status;
        context.Response.Headers[RefusalHeader] = reason;
        await context.Response.WriteAsJsonAsync(new { Code = status, Message = reason });
    }
}
