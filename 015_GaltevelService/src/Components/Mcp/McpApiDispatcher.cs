/*
 * Runs an MCP tool call through the app's own HTTP pipeline and turns the captured response into a
 * CallToolResult. CallAsync builds a child context from the caller's connection, host, selected
 * headers and the arguments bound by McpApiRequest.BindAsync. It then runs Pipeline on a separate
 * task, carrying the caller's culture over and publishing the child through IHttpContextAccessor.
 * Response bytes land in an 8 MiB McpResponseBuffer, and Result maps status, content type and body
 * to text, an embedded blob or a resource link. Pipeline must be assigned before the first call.
 */
using ModelContextProtocol.Protocol;
using System.Globalization;
using System.Text.Json;
using Galtevel.Service.Components.RemoteAccess;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.AspNetCore.Http.Features;

namespace Galtevel.Service.Components.Mcp;

/// <summary>
/// Executes an API tool inside a child request. The child shares the caller's services,
/// user and cancellation, but its request/response are private and thrown away afterwards.
/// </summary>
internal sealed class McpApiDispatcher(IHttpContextAccessor accessor)
{
    /// <summary>
    /// Assigned after construction and invoked directly by CallAsync, so a call made before it is
    /// set fails.
    /// </summary>
    internal RequestDelegate Pipeline { private get; set; } = null!;

    internal async Task<CallToolResult> CallAsync(HttpContext outer, McpApiOperation op,
        IDictionary<string, JsonElement> args, CancellationToken ct)
    {
        // Holds the captured body for this call only and is disposed when CallAsync returns.
        using var output = new McpResponseBuffer();
        var child = new DefaultHttpContext
        {
            RequestServices = outer.RequestServices,
            User = outer.User, RequestAborted = ct
        };
        // DefaultHttpContext has no connection of its own; forward the caller's.
        child.Features.Set(outer.Features.Get<IHttpConnectionFeature>()!);

        // Swapping in this feature holds OnStarting callbacks until StartAsync and routes
        // OnCompleted callbacks to the caller's response.
        var response = new ToolResponseFeature(outer.Response);
        child.Features.Set<IHttpResponseFeature>(response);
        // Writes through Body or BodyWriter land in the capped buffer, not in a network stream.
        child.Response.Body = output;

        var request = child.Request;
        // Host, scheme, protocol and path base come from the caller, so the URL that Result builds
        // from the child points at the same server.
        request.Host = outer.Request.Host;
        request.Scheme = outer.Request.Scheme;
        request.Protocol = outer.Request.Protocol;
        request.PathBase = outer.Request.PathBase;
        // Only these caller headers are copied; BindAsync runs later and can overwrite them, for
        // example with a tool's own Authorization header.
        foreach (var name in new[]
                 {
                     "Authorization", "Cookie", "Origin", "Referer", "Accept-Language", "User-Agent",
                     "Sec-Fetch-Site", "Sec-Fetch-Mode", "Sec-Fetch-Dest", "Sec-Fetch-User"
                 })
        {
            if (outer.Request.Headers.TryGetValue(name, out var value)) request.Headers[name] = value;
        }

        // Lets the action pick any response type, which Result then classifies.
        request.Headers.Accept = "*/*";
        try
        {
            await McpApiRequest.BindAsync(request, op, args, ct);

            // Without an Authorization header of its own, the tool call inherits the caller's device.
            if (!args.TryGetValue("headers", out var sent) || !sent.TryGetProperty("Authorization", out _))
            {
                RemoteAccessMiddleware.InheritMcpDevice(outer, child);
            }
            // If an action lowers the limit below the bound body, for example 1 MB against a 2 MB
            // body, the setter throws a 413.
            child.Features.Set<IHttpMaxRequestBodySizeFeature>(new ToolBodyLimit(request));
            // Reports a body only when BindAsync set a positive ContentLength; a GET without a
            // body reports none.
            child.Features.Set<IHttpRequestBodyDetectionFeature>(
                new ToolBodyDetection(request.ContentLength is > 0));

            // Cultures are read here because execution-context flow is suppressed below, so the
            // task would not inherit them.
            var culture = System.Globalization.CultureInfo.CurrentCulture;
            var uiCulture = System.Globalization.CultureInfo.CurrentUICulture;
            Task dispatch;
            // With flow suppressed, the child's accessor value lives in its own async flow, so
            // setting or clearing it leaves the caller's context untouched.
            using (var noFlow = System.Threading.ExecutionContext.SuppressFlow())
            {
                dispatch = Task.Run(async () =>
                {
                    accessor.HttpContext = child;
                    CultureInfo.CurrentCulture = culture;
                    CultureInfo.CurrentUICulture = uiCulture;
                    try
                    {
                        // Runs the full middleware pipeline against the child context.
                        await Pipeline(child);
                        // Pushes any data still held by the writer into the buffer before the
                        // deferred start callbacks run.
                        await child.Response.BodyWriter.FlushAsync(ct);
                        // Runs only if the pipeline finished; an exception from the action skips
                        // the OnStarting callbacks.
                        await response.StartAsync();
                    }
                    catch (IOException) when (output.Exceeded)
                    {
                        // The buffer's cap is a normal early stop, not a failure:
                        // Result() reports the oversized response.
                    }
                    finally
                    {
                        // Cleared even on failure, so the accessor in this flow stops returning
                        // the child once the call ends.
                        accessor.HttpContext = null;
                    }
                }, ct);
            }
            // Exceptions other than the buffer overflow surface here, and the finally still
            // disposes the request body.
            await dispatch;
            return Result(child, output);
        }
        finally
        {
            // Disposes whatever body BindAsync attached, including when binding itself threw.
            await request.Body.DisposeAsync();
        }
    }

    /// <summary>Reports whether the bound request carries a body.</summary>
    private sealed record ToolBodyDetection(bool CanHaveBody) : IHttpRequestBodyDetectionFeature;

    /// <summary>Rejects a size limit smaller than the body that is already bound.</summary>
    private sealed class ToolBodyLimit(HttpRequest request) : IHttpMaxRequestBodySizeFeature
    {
        /// <summary>
        /// Null means no limit has been set.
        /// </summary>
        private long? _limit;
        public bool IsReadOnly => false;

        public long? MaxRequestBodySize
        {
            get => _limit;
            set
            {
                // Example: ContentLength 5,000 with a new limit of 4,096 throws; a null length or
                // a null limit is always accepted.
                if (request.ContentLength is { } length && value is { } limit && length > limit)
                    throw new BadHttpRequestException("API request body exceeds the action's size limit.", 413);
                _limit = value;
            }
        }
    }

    /// <summary>Collects OnStarting callbacks and runs them, last registered first, once the
    /// action has finished; OnCompleted callbacks go to the caller's response.</summary>
    private sealed class ToolResponseFeature : HttpResponseFeature
    {
        private readonly HttpResponse _outer;
        /// <summary>
        /// A stack gives the last-registered-first order.
        /// </summary>
        private readonly Stack<(Func<object, Task> Callback, object State)> _starting = new();

        public ToolResponseFeature(HttpResponse outer) => _outer = outer;

        /// <summary>
        /// These callbacks run when the caller's own response completes, not when this tool call
        /// returns.
        /// </summary>
        public override void OnCompleted(Func<object, Task> callback, object state)
            => _outer.OnCompleted(callback, state);

        public override void OnStarting(Func<object, Task> callback, object state)
            => _starting.Push((callback, state));

        /// <summary>
        /// Draining the stack means a second call runs nothing.
        /// </summary>
        public async Task StartAsync()
        {
            while (_starting.TryPop(out var item))
                await item.Callback(item.State);
        }
    }

    /// <summary>Caps a captured response; the overflow is handed back as a link.</summary>
    private sealed class McpResponseBuffer : MemoryStream
    {
        /// <summary>
        /// 8 MiB, the same figure given in Result's messages.
        /// </summary>
        private const long Limit = 8 * 1024 * 1024;

        internal bool Exceeded { get; private set; }

        private void Check(int count)
        {
            // Example: with 8,388,600 bytes stored, a 100-byte write reaches 8,388,700, which is
            // over 8,388,608, so it fails and nothing is written; after that every write fails,
            // even one byte.
            if (Length + count > Limit || Exceeded)
            {
                Exceeded = true;
                // HttpResponseStream turns only IOException into "client disconnected";
                // an internal exception would make the producer abort with an error.
                throw new IOException("Response too large to embed.");
            }
        }

        /// <summary>
        /// Each write overload checks before writing, so the stored length never passes Limit.
        /// </summary>
        public override void Write(byte[] buffer, int offset, int count)
        {
            Check(count);
            base.Write(buffer, offset, count);
        }

        public override void Write(ReadOnlySpan<byte> buffer)
        {
            Check(buffer.Length);
            base.Write(buffer);
        }

        public override void WriteByte(byte value)
        {
            Check(1);
            base.WriteByte(value);
        }

        public override Task WriteAsync(byte[] buffer, int offset, int count,
            CancellationToken ct)
        {
            // Check throws synchronously here instead of returning a faulted task.
            Check(count);
            return base.WriteAsync(buffer, offset, count, ct);
        }

        public override ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken ct = default)
        {
            Check(buffer.Length);
            return base.WriteAsync(buffer, ct);
        }
    }

    /// <summary>
    /// Maps the child's status, content type and captured bytes to MCP content; any status of 400
    /// or more starts the result as an error.
    /// </summary>
    private static CallToolResult Result(HttpContext child, McpResponseBuffer buffer)
    {
        var res = child.Response;
        var status = res.StatusCode;
        // Parameters are dropped, so "application/json; charset=utf-8" becomes "application/json";
        // a missing Content-Type is treated as binary.
        var type = res.ContentType?.Split(';')[0] ?? "application/octet-stream";
        var result = new CallToolResult { IsError = status >= 400 };

        var url = UriHelper.GetEncodedUrl(child.Request);
        if (buffer.Exceeded)
        {
            // A GET that exceeded the 8 MiB cap can be fetched again from its URL;
            // any other method must not be repeated, so only report that it ran.
            if (HttpMethods.IsGet(child.Request.Method))
                result.Content.Add(new ResourceLinkBlock { Uri = url, Name = child.Request.Path, MimeType = type });
            else
            {
                // Marked as an error even if the status was a success, because the output cannot
                // be returned.
                result.IsError = true;
                result.Content.Add(new TextContentBlock
                    { Text = $"HTTP {status}. The operation ran, but its response exceeds the 8 MiB MCP limit." });
            }

            return result;
        }

        // Empty, error and redirect responses: surface their headers,
        // which hold the actual outcome.
        if (buffer.Length == 0 || status >= 300)
        {
            // Only these headers are reported; all others are left out.
            var headers = res.Headers.Where(h => h.Key is "Location" or "Content-Length"
                or "Content-Type" or "Content-Range" or "ETag" or "X-Galtevel-Remote-Access");
            result.Content.Add(
                new TextContentBlock
                    { Text = $"HTTP {status}\n" + string.Join("\n", headers.Select(h => h.Key + ": " + h.Value)) });
        }

        // Empty bodies stop here, after the header summary.
        if (buffer.Length == 0) return result;

        // GetBuffer can be longer than the data, so the slice ends at Length; the cast holds
        // because Length never exceeds 8 MiB.
        var bytes = buffer.GetBuffer().AsMemory(0, (int)buffer.Length);
        // Text, JSON and XML types are decoded as UTF-8; "application/problem+json", for example,
        // matches on "json".
        if (type.StartsWith("text/", StringComparison.OrdinalIgnoreCase)
            || type.Contains("json", StringComparison.OrdinalIgnoreCase)
            || type.Contains("xml", StringComparison.OrdinalIgnoreCase))
        {
            var text = System.Text.Encoding.UTF8.GetString(bytes.Span);
            result.Content.Add(new TextContentBlock { Text = text });
            if (type.Contains("json", StringComparison.OrdinalIgnoreCase))
            {
                // A JSON object whose top-level numeric "code" is 400 or more marks an error even
                // when the HTTP status was 200.
                using var doc = System.Text.Json.JsonDocument.Parse(bytes);
                if (doc.RootElement.ValueKind is System.Text.Json.JsonValueKind.Object
                    && doc.RootElement.TryGetProperty("code", out var code)
                    && code.ValueKind is System.Text.Json.JsonValueKind.Number
                    && code.TryGetInt32(out var value) && value >= 400)
                    result.IsError = true;
            }
        }
        else
        {
            // Every other type is embedded as a binary blob tagged with the request URL and the
            // trimmed content type.
            result.Content.Add(new EmbeddedResourceBlock
            {
                Resource = BlobResourceContents.FromBytes(bytes, url, type)
            });
        }

        return result;
    }
}
