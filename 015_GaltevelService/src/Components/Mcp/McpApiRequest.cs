/*
 * Binds MCP tool arguments onto a child HttpRequest according to an operation's JSON input schema.
 * BindAsync first rejects unknown and missing top-level arguments. It then maps the "path",
 * "query" and "headers" objects onto the route template, the query string and the headers, and
 * finally turns "body" into raw JSON or a multipart form. Each validation failure becomes an MCP
 * InvalidParams error through Invalid.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.AspNetCore.Http.Features;
using ModelContextProtocol;

namespace Galtevel.Service.Components.Mcp;

internal static class McpApiRequest
{
    internal static readonly string[] OptionalHeaders =
        ["Range", "If-None-Match", "If-Modified-Since", "Authorization", "X-Galtevel-Summary-Edit-Proof"];

    internal static async Task BindAsync(HttpRequest request, McpApiOperation op,
        IDictionary<string, JsonElement> args, CancellationToken ct)
    {
        var schema = op.InputSchema;
        var properties = schema.GetProperty("properties");
        // Each argument name must appear in the schema's properties, so a misspelled group such as
        // "header" fails.
        foreach (var name in args.Keys)
            if (!properties.TryGetProperty(name, out _)) throw Invalid($"Unexpected argument '{name}'.");
        if (schema.TryGetProperty("required", out var required))
            foreach (var name in required.EnumerateArray())
                if (!args.ContainsKey(name.GetString()!)) throw Invalid($"Missing '{name.GetString()}'.");

        request.Method = op.Method;
        var path = op.Path;
        var query = new QueryBuilder();

        // The path template is filled here, before the raw target below is computed from it.
        foreach (var group in new[] { "path", "query", "headers" })
        {
            if (!args.TryGetValue(group, out var values)) continue;
            if (values.ValueKind != JsonValueKind.Object) throw Invalid($"'{group}' must be an object.");
            var declared = properties.GetProperty(group);
            // A group's own required list is checked only when that group was supplied.
            if (declared.TryGetProperty("required", out var groupRequired))
                foreach (var name in groupRequired.EnumerateArray())
                    if (!values.TryGetProperty(name.GetString()!, out _))
                        throw Invalid($"Missing {group}.{name.GetString()}.");

            // Query arrays add one pair per element, so tags [1,2] gives tags=1&tags=2; null query
            // values are skipped.
            foreach (var item in values.EnumerateObject())
            {
                // Query fields need not be declared, but path and header fields must appear in
                // their group's schema.
                if (group is not "query"
                    && !declared.GetProperty("properties").TryGetProperty(item.Name, out _))
                    throw Invalid($"Unknown {group} field '{item.Name}'.");
                if (group == "headers")
                {
                    var header = Scalar(item.Value);
                    // Any control character, such as CR or LF, rejects the header value.
                    if (header.Any(char.IsControl)) throw Invalid($"Invalid header '{item.Name}'.");
                    request.Headers[item.Name] = header;
                }
                else if (group == "path")
                {
                    var segment = Scalar(item.Value);
                    // Segments are checked before escaping: ".." or "a/b" fail, while "a b"
                    // becomes "a%20b".
                    if (string.IsNullOrEmpty(segment) || segment is "." or ".."
                        || segment.Any(char.IsControl) || segment.Contains('/') || segment.Contains('\\'))
                        throw Invalid($"Invalid path segment '{item.Name}'.");
                    // Every matching {name} placeholder is replaced; a declared name absent from
                    // the template leaves the path unchanged.
                    path = path.Replace("{" + item.Name + "}", Uri.EscapeDataString(segment),
                        StringComparison.Ordinal);
                }
                else if (item.Value.ValueKind == JsonValueKind.Array)
                    foreach (var each in item.Value.EnumerateArray()) query.Add(item.Name, Scalar(each));
                else if (item.Value.ValueKind != JsonValueKind.Null) query.Add(item.Name, Scalar(item.Value));
            }
        }

        // The path is parsed from its escaped form, so each escape is decoded once into Path.
        request.Path = PathString.FromUriComponent(path);
        request.QueryString = query.ToQueryString();
        // RawTarget is rebuilt from the bound path and query, so readers of the raw target see
        // this call rather than the caller's.
        request.HttpContext.Features.Get<IHttpRequestFeature>()!.RawTarget =
            request.PathBase.ToUriComponent() + path + request.QueryString;

        if (!args.TryGetValue("body", out var body)) return;
        if (!op.Multipart)
        {
            // A body that is not multipart is sent as the argument's raw JSON text, whatever its
            // JSON kind.
            var bytes = Encoding.UTF8.GetBytes(body.GetRawText());
            request.Body = new MemoryStream(bytes, writable: false);
            request.ContentLength = bytes.Length;
            request.ContentType = "application/json";
            return;
        }

        if (body.ValueKind != JsonValueKind.Object)
            throw Invalid("A multipart body must be an object.");
        using var form = new MultipartFormDataContent();
        foreach (var property in body.EnumerateObject())
        {
            // Each form field must be declared in the body schema; a null BodySchema rejects every
            // field.
            var declared = op.BodySchema?["properties"]?[property.Name]
                ?? throw Invalid($"Unknown form field '{property.Name}'.");
            if ((string?)declared["format"] == "binary")
            {
                // A binary field needs an object holding a non-blank fileName without control
                // characters and a valid base64 string.
                if (property.Value.ValueKind != JsonValueKind.Object
                    || !property.Value.TryGetProperty("base64", out var data)
                    || data.ValueKind != JsonValueKind.String
                    || !data.TryGetBytesFromBase64(out var raw)
                    || !property.Value.TryGetProperty("fileName", out var name)
                    || name.ValueKind != JsonValueKind.String
                    || string.IsNullOrWhiteSpace(name.GetString())
                    || name.GetString()!.Any(char.IsControl))
                    throw Invalid($"'{property.Name}' requires fileName and base64.");
                form.Add(new ByteArrayContent(raw), property.Name, name.GetString()!);
            }
            else if (property.Value.ValueKind != JsonValueKind.Null)
                form.Add(new StringContent(Scalar(property.Value)), property.Name);
        }
        // The form is serialized in advance so the length and the content type with its boundary
        // are known.
        var buffer = new MemoryStream();
        request.Body = buffer;
        await form.CopyToAsync(buffer, ct);
        // Rewinds the buffer so the action reads the body from its start.
        buffer.Position = 0;
        request.ContentLength = buffer.Length;
        request.ContentType = form.Headers.ContentType!.ToString();
    }

    /// <summary>
    /// Numbers and booleans keep their JSON text, so 1.50 stays "1.50" and true becomes "true";
    /// objects, arrays and null throw.
    /// </summary>
    private static string Scalar(JsonElement value)
        => value.ValueKind switch
        {
            JsonValueKind.String => value.GetString()!,
            JsonValueKind.True or JsonValueKind.False or JsonValueKind.Number => value.GetRawText(),
            _ => throw Invalid("Expected a string, number or boolean.")
        };

    private static McpProtocolException Invalid(string message)
        => new(message, McpErrorCode.InvalidParams);
}
