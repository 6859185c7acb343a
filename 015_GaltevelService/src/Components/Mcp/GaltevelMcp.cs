/*
 * Registers an MCP server whose tools are API operations listed by McpApiCatalog and run by
 * McpApiDispatcher, and adds middleware that guards the /mcp path. Listing tools picks the
 * description language from the request. A tool call looks the operation up by name and hands it,
 * with the caller's arguments, to the dispatcher. AddGaltevelMcp must run before UseGaltevelMcp,
 * because the middleware resolves the dispatcher singleton and gives it the delegate for the rest
 * of the pipeline.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Galtevel.Modules.RemoteAccess.Abstractions.Services;
using Galtevel.Modules.RemoteAccess.Components.Pairing;
using Galtevel.Service.Components.ModelBinding;
using Galtevel.Service.Components.Federation;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using ModelContextProtocol.AspNetCore;
using ModelContextProtocol.Protocol;
using Microsoft.AspNetCore.Http;
using System.Net;
using System.Reflection;

namespace Galtevel.Service.Components.Mcp;

internal sealed record McpApiOperation(
    string Name,
    string Method,
    string Path,
    JsonObject Definition,
    JsonObject? BodySchema,
    bool Multipart,
    JsonElement InputSchema);

internal static class GaltevelMcp
{
    internal static void AddGaltevelMcp(this IServiceCollection services)
    {
        // The tool handlers reach the current request only through IHttpContextAccessor, so it has
        // to be registered here.
        services.AddHttpContextAccessor();
        services.AddSingleton<McpApiCatalog>();
        services.AddSingleton<McpApiDispatcher>();
        services.AddMcpServer(o => o.ServerInfo = new Implementation
        {
            Name = "Galtevel",
            Version = typeof(GaltevelStartup).Assembly.GetName().Version!.ToString()
        })
        .WithHttpTransport()
        .WithListToolsHandler((context, _) =>
        {
            var request = HttpContext(context).Request;
            // The lang query value and the Accept-Language header decide whether descriptions come
            // back in Chinese, and the cursor is passed through so the catalog can page the list.
            var chinese = McpApiDescriptions.IsChinese(request.Query["lang"], request.GetTypedHeaders().AcceptLanguage);
            return ValueTask.FromResult(context.Services.GetRequiredService<McpApiCatalog>()
                .List(context.Params.Cursor, chinese));
        })
        .WithCallToolHandler(async (context, ct) =>
        {
            var services = context.Services;
            var operation = services.GetRequiredService<McpApiCatalog>().Find(context.Params.Name);
            var result = await services.GetRequiredService<McpApiDispatcher>()
                .CallAsync(HttpContext(context), operation,
                    context.Params.Arguments ?? new Dictionary<string, JsonElement>(), ct);
            return result;
        });
    }

    /// <summary>
    /// Throws when no HTTP request is in scope, so both handlers fail at once instead of working on
    /// a null context.
    /// </summary>
    private static HttpContext HttpContext(ModelContextProtocol.Server.MessageContext context) =>
        context.Services.GetRequiredService<IHttpContextAccessor>().HttpContext ??
        throw new InvalidOperationException("Missing MCP HTTP request.");

    internal static void UseGaltevelMcp(this IApplicationBuilder app)
    {
        var dispatcher = app.ApplicationServices.GetRequiredService<McpApiDispatcher>();
        app.Use(next =>
        {
            // The delegate for the rest of the pipeline is captured once, when the middleware is
            // built, and stored on the shared dispatcher.
            dispatcher.Pipeline = next;
            return async context =>
            {
            if (context.Request.Path.StartsWithSegments("/mcp"))
            {
                var request = context.Request;
                var origin = request.Headers.Origin.ToString();
                // A request whose Origin is not accepted, or that has a bkbt query key with any
                // value, is rejected with 403 before any MCP handling.
                if (!AcceptsOrigin(context, origin) || request.Query.ContainsKey("bkbt"))
                {
                    context.Response.StatusCode = StatusCodes.Status403Forbidden;
                    return;
                }
                // For a signed POST only, the body length must be known and fall between 1 byte
                // and 1 MiB. A missing Content-Length, a length of 0, or a length of 1048577 all
                // get 413.
                if (RemoteRequestSignature.TryParseHeader(request.Headers.Authorization.ToString()) != null &&
                    HttpMethods.IsPost(request.Method) &&
                    request.ContentLength is not (> 0 and <= 1024 * 1024))
                {
                    context.Response.StatusCode = StatusCodes.Status413PayloadTooLarge;
                    return;
                }
            }
            await next(context);
            };
        });
    }

    private static bool AcceptsOrigin(HttpContext context, string origin)
    {
        // A request with no Origin header is accepted only when the federation check treats it as
        // coming from this service.
        if (origin.Length == 0)
        {
            return FederationAdministrationMiddleware.IsOwnOrigin(context);
        }
        var remoteAccessService = context.RequestServices.GetRequiredService<IRemoteAccessService>();
        if (string.Equals(origin, remoteAccessService.GetAdvertisedAddress(), StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // Brackets are trimmed so an IPv6 literal host such as [::1] parses as an address. A
        // request addressed by IP or by localhost still has to pass the own-origin check.
        var host = context.Request.Host.Host.Trim('[', ']');
        return (IPAddress.TryParse(host, out _) || host.Equals("localhost", StringComparison.OrdinalIgnoreCase)) &&
               FederationAdministrationMiddleware.IsOwnOrigin(context);
    }
}
