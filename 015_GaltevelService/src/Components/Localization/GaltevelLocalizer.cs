using System.Globalization;
using Galtevel.Abstractions.Components.Localization;

namespace Galtevel.Service.Components.Localization;

/// <summary>The program's texts; a key with no text reads as the key itself.</summary>
public sealed class GaltevelLocalizer : IGaltevelLocalizer
{
    private static readonly Dictionary<string, string> Texts = new()
    {
        ["BTask_Process_MetadataSync_Resources"] = "{0}: {1} resources synchronized"
    };

    public string this[string key, params object?[] arguments] =>
        Texts.TryGetValue(key, out var text) ? string.Format(CultureInfo.CurrentCulture, text, arguments) : key;
}
