/*
 * Admits SignalR connections only when their HTTP request carries the device marker, or an
 * admission that is neither locked nor revoked; every other connection is aborted before the hub
 * sees it. For admission-based connections, revoking the admission later aborts the connection,
 * and that hook is disposed when the connection ends.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.SignalR;

namespace Galtevel.Service.Components.Access;

public sealed class InstanceAccessHubFilter : IHubFilter
{
    private static readonly object Registration = new();

    public async Task OnConnectedAsync(HubLifetimeContext context, Func<HubLifetimeContext, Task> next)
    {
        var http = context.Context.GetHttpContext();
        // A connection with no HttpContext also takes this branch, because null != true, and is
        // then aborted since no admission can be read.
        if (http?.Items.ContainsKey(InstanceAccessMiddleware.DeviceKey) != true)
        {
            if (http?.Items[InstanceAccessMiddleware.AdmissionKey] is not InstanceAccessSessions.Admission admission ||
                admission.State == "locked" || admission.Revoked.IsCancellationRequested)
            {
                context.Context.Abort();
                return;
            }
            context.Context.Items[Registration] = admission.Revoked.Register(context.Context.Abort);
        }
        await next(context);
    }

    public async Task OnDisconnectedAsync(HubLifetimeContext context, Exception? error, Func<HubLifetimeContext, Exception?, Task> next)
    {
        if (context.Context.Items.TryGetValue(Registration, out var value) && value is CancellationTokenRegistration disposable)
            disposable.Dispose();
        await next(context, error);
    }
}
