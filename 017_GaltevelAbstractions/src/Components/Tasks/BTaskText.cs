/*
 * Wraps an optional message string. Any string, including null, converts to it implicitly, and
 * Localize builds one from a localizer key and its arguments.
 */
using Galtevel.Abstractions.Components.Localization;

namespace Galtevel.Abstractions.Components.Tasks;

/// <summary>A message a background task reports with its progress.</summary>
public class BTaskText
{
    public string? Text { get; init; }

    public static implicit operator BTaskText(string? text) => new() { Text = text };

    public static BTaskText Localize(IGaltevelLocalizer localizer, string key, params object?[] arguments) =>
        localizer[key, arguments];

    /// <summary>
    /// Returns Text unchanged, so the result is null when no text was set.
    /// </summary>
    public override string? ToString() => Text;
}
