using Microsoft.AspNetCore.Http;

namespace Galtevel.Service.Components.RemoteAccess;

/// <summary>Who is calling: this machine (loopback), a paired device, and whether it is unrestricted.</summary>
public sealed record RemoteAccessContext(bool IsLoopback, bool IsPaired, bool IsUnrestricted);

public static class RemoteAccessHttpContextExtensions
{
    public static RemoteAccessContext? GetRemoteAccessContext(this HttpContext context) =>
        context.Features.Get<RemoteAccessContext>();

    public static void SetRemoteAccessContext(this HttpContext context, RemoteAccessContext remote) =>
        context.Features.Set(remote);
}

/// <summary>Sets the remote access context of every request: a loopback caller is unrestricted.</summary>
public sealed class RemoteAccessMiddleware(RequestDelegate next)
{
    public Task InvokeAsync(HttpContext context)
    {
        // An in-process caller has no remote address and counts as this machine.
        var address = context.Connection.RemoteIpAddress;
        var loopback = address is null || System.Net.IPAddress.IsLoopback(address);
        context.SetRemoteAccessContext(new RemoteAccessContext(loopback, false, loopback));
        return next(context);
    }
}
