using System.Text.Json;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Galtevel.Modules.Acquisition.Abstractions.Serialization;

/// <summary>
/// 让 Newtonsoft.Json 能序列化 / 反序列化 <see cref="JsonElement"/>（及其 Nullable 形式）。
///
/// 写入时把 <c>JsonElement</c> 的紧凑 JSON 原文直接写出；读取时把
/// <see cref="JToken"/> 重新解析成 <c>JsonElement</c>。
/// </summary>
public sealed class JsonElementNewtonsoftConverter : JsonConverter
{
    // 类型匹配：精确走 JsonElement / JsonElement? 两条分支。CanConvert 在
    // 泛型类型实参为 `JsonElement?` 时 `objectType == typeof(JsonElement)` 不会
    // 命中（Nullable<JsonElement> != JsonElement），所以需要单独覆盖。
    public override bool CanConvert(Type objectType) =>
        objectType == typeof(JsonElement) || objectType == typeof(JsonElement?);

    public override void WriteJson(JsonWriter writer, object? value, Newtonsoft.Json.JsonSerializer serializer)
    {
        // null / undefined 都写成 JSON null。
        if (value is not JsonElement element ||
            element.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null)
        {
            // default(JsonElement) has ValueKind Undefined, and GetRawText throws on it, so it has
            // to be caught here before any write.
            writer.WriteNull();
            return;
        }

        // 把 JsonElement 的紧凑 JSON 原样（raw text）写出，不经 JToken 中间层。
        writer.WriteRawValue(element.GetRawText());
    }

    public override object? ReadJson(JsonReader reader, Type objectType, object? existingValue,
        Newtonsoft.Json.JsonSerializer serializer)
    {
        // null token —— 仅 Nullable<JsonElement> 返回 null；非空 slot 得到 ValueKind 为 Null 的 JsonElement。
        if (reader.TokenType == JsonToken.Null && objectType == typeof(JsonElement?))
        {
            return null;
        }

        // 读取期间禁用日期推断，避免字符串被转成日期 token，读完后恢复 reader 原设置。
        var previousHandling = reader.DateParseHandling;
        try
        {
            reader.DateParseHandling = DateParseHandling.None;
            // Load consumes the whole value and leaves the reader past it, as ReadJson must.
            var token = JToken.Load(reader);
            using var doc = JsonDocument.Parse(token.ToString(Formatting.None));
            // The document is disposed on return, so the element has to be cloned to stay usable
            // afterwards.
            return doc.RootElement.Clone();
        }
        finally
        {
            // Runs even when parsing throws, so the caller's reader always keeps its own date
            // handling.
            reader.DateParseHandling = previousHandling;
        }
    }
}
