using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.ApiExplorer;
using Microsoft.AspNetCore.Mvc.ApplicationModels;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.Extensions.Primitives;
using Microsoft.Net.Http.Headers;
using ModelContextProtocol;
using ModelContextProtocol.Protocol;
using Swashbuckle.AspNetCore.Annotations;

namespace Galtevel.Service.Components.Mcp;

/// <summary>
/// The program's API operations as MCP tools: each action with a [SwaggerOperation] OperationId,
/// taking its path, query and header values as objects and its body as JSON (or as form fields,
/// files in base64, for a multipart action).
/// </summary>
internal sealed class McpApiCatalog(IApiDescriptionGroupCollectionProvider explorer)
{
    private const int PageSize = 100;

    /// <summary>Shows every controller's actions to the API explorer, not only [ApiController] ones.</summary>
    internal sealed class AllActionsVisible : IApplicationModelConvention
    {
        public void Apply(ApplicationModel application)
        {
            foreach (var controller in application.Controllers) controller.ApiExplorer.IsVisible ??= true;
        }
    }

    private List<McpApiOperation>? _operations;

    private List<McpApiOperation> Operations => _operations ??= explorer.ApiDescriptionGroups.Items
        .SelectMany(group => group.Items)
        .Select(Operation)
        .OfType<McpApiOperation>()
        .OrderBy(op => op.Name, StringComparer.Ordinal)
        .ToList();

    /// <summary>One page of tools; the cursor is the index of the page's first tool.</summary>
    internal ListToolsResult List(string? cursor, bool chinese)
    {
        var start = int.TryParse(cursor, NumberStyles.None, CultureInfo.InvariantCulture, out var index) ? index : 0;
        return new ListToolsResult
        {
            Tools = Operations.Skip(start).Take(PageSize).Select(op => new Tool
            {
                Name = op.Name,
                Description = McpApiDescriptions.Describe(op, chinese),
                InputSchema = op.InputSchema
            }).ToList(),
            NextCursor = start + PageSize < Operations.Count ? (start + PageSize).ToString(CultureInfo.InvariantCulture) : null
        };
    }

    internal McpApiOperation Find(string name) =>
        Operations.FirstOrDefault(op => op.Name == name) ??
        throw new McpProtocolException($"Unknown tool '{name}'.", McpErrorCode.InvalidParams);

    private static McpApiOperation? Operation(ApiDescription api)
    {
        var name = api.ActionDescriptor.EndpointMetadata.OfType<SwaggerOperationAttribute>().FirstOrDefault()?.OperationId;
        if (name is null || api.HttpMethod is null) return null;
        var path = "/" + api.RelativePath;
        var groups = new Dictionary<string, (JsonObject Properties, JsonArray Required)>
        {
            ["path"] = ([], []), ["query"] = ([], []), ["headers"] = ([], [])
        };
        foreach (var header in McpApiRequest.OptionalHeaders) groups["headers"].Properties[header] = new JsonObject { ["type"] = "string" };
        JsonObject? body = null;
        var multipart = false;
        foreach (var parameter in api.ParameterDescriptions)
        {
            var source = parameter.Source;
            if (source == BindingSource.Body)
            {
                body = Schema(parameter.Type);
                continue;
            }
            if (source == BindingSource.Form || source == BindingSource.FormFile)
            {
                multipart = true;
                body ??= new JsonObject { ["type"] = "object", ["properties"] = new JsonObject() };
                ((JsonObject)body["properties"]!)[parameter.Name] = Schema(parameter.Type);
                continue;
            }
            var group = source == BindingSource.Path ? "path" : source == BindingSource.Header ? "headers" : source == BindingSource.Query || source == BindingSource.ModelBinding ? "query" : null;
            if (group is null) continue;
            groups[group].Properties[parameter.Name] = Schema(parameter.Type);
            if (parameter.IsRequired || group == "path") groups[group].Required.Add(parameter.Name);
        }

        var properties = new JsonObject();
        foreach (var (group, (declared, required)) in groups)
            properties[group] = new JsonObject { ["type"] = "object", ["properties"] = declared, ["required"] = required };
        if (body is not null) properties["body"] = body.DeepClone();
        var input = new JsonObject
        {
            ["type"] = "object",
            ["properties"] = properties,
            ["required"] = groups["path"].Required.Count > 0 ? new JsonArray("path") : new JsonArray()
        };
        var definition = new JsonObject { ["operationId"] = name, ["method"] = api.HttpMethod, ["path"] = path };
        return new McpApiOperation(name, api.HttpMethod, path, definition, body, multipart, JsonSerializer.SerializeToElement(input));
    }

    private static JsonObject Schema(Type? type)
    {
        type = type is null ? typeof(string) : Nullable.GetUnderlyingType(type) ?? type;
        if (type == typeof(IFormFile)) return new JsonObject { ["type"] = "string", ["format"] = "binary" };
        if (type == typeof(bool)) return new JsonObject { ["type"] = "boolean" };
        if (type == typeof(int) || type == typeof(long) || type == typeof(short) || type == typeof(byte)) return new JsonObject { ["type"] = "integer" };
        if (type == typeof(double) || type == typeof(float) || type == typeof(decimal)) return new JsonObject { ["type"] = "number" };
        if (type.IsEnum) return new JsonObject { ["type"] = "string", ["enum"] = new JsonArray(Enum.GetNames(type).Select(n => (JsonNode)n).ToArray()) };
        if (type == typeof(string) || type.IsPrimitive || type == typeof(DateTime) || type == typeof(DateTimeOffset) || type == typeof(Guid)) return new JsonObject { ["type"] = "string" };
        var item = type.IsArray ? type.GetElementType() : type.GetInterfaces().Append(type)
            .FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IEnumerable<>))?.GetGenericArguments()[0];
        return item is not null ? new JsonObject { ["type"] = "array", ["items"] = Schema(item) } : new JsonObject { ["type"] = "object" };
    }
}

/// <summary>Tool descriptions, in English or Chinese.</summary>
internal static class McpApiDescriptions
{
    /// <summary>The lang query value decides when given; otherwise the most preferred Accept-Language.</summary>
    internal static bool IsChinese(StringValues lang, IList<StringWithQualityHeaderValue> acceptLanguage)
    {
        var language = lang.Count > 0
            ? lang.ToString()
            : acceptLanguage.OrderByDescending(l => l.Quality ?? 1).FirstOrDefault()?.Value.Value;
        return language?.StartsWith("zh", StringComparison.OrdinalIgnoreCase) == true;
    }

    internal static string Describe(McpApiOperation op, bool chinese) => chinese
        ? $"调用 Galtevel 接口 {op.Method} {op.Path}。参数：path、query、headers 为对象，body 为请求体。"
        : $"Calls the Galtevel API {op.Method} {op.Path}. Arguments: path, query and headers as objects, body as the request body.";
}
