/*
 * Describes a managed library request whose body is kept as raw JSON through a custom read-only
 * converter. The converter only reads, and a body that is JSON null becomes a null property.
 */
using System.Net.Http;
using Galtevel.Modules.Federation.Contracts;
using Galtevel.Modules.Federation.Identity;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Galtevel.Service.Components.Federation;

public sealed record ManagedLibraryRequest(string LibraryEpoch, string Operation, int? Id = null, int[]? Ids = null, [property: JsonConverter(typeof(ManagedLibraryBodyConverter))] JToken? Body = null, Dictionary<string, string[]>? Query = null);

public sealed class ManagedLibraryBodyConverter : JsonConverter<JToken>
{
    public override bool CanWrite => false;

    /// <summary>
    /// Reads the body as a raw token, with date parsing switched off so
    /// date-like strings keep their original text.
    /// </summary>
    public override JToken? ReadJson(JsonReader reader, Type objectType, JToken? existingValue, bool hasExistingValue, JsonSerializer serializer)
    {
        // Without this check a JSON null would become a null-valued token instead of a null Body.
        if (reader.TokenType == JsonToken.Null) return null;
        // The reader is shared with the rest of the deserialization, so its setting is restored
        // afterwards in finally.
        var previousDateParseHandling = reader.DateParseHandling;
        reader.DateParseHandling = DateParseHandling.None;
        try { return JToken.ReadFrom(reader); }
        finally { reader.DateParseHandling = previousDateParseHandling; }
    }

    /// <summary>
    /// Because CanWrite is false, the serializer writes the body itself and never calls this.
    /// </summary>
    public override void WriteJson(JsonWriter writer, JToken? value, JsonSerializer serializer) => throw new NotSupportedException();
}

public sealed record ManagedLibraryOperation(HttpMethod Method, string Path, string? Json);
