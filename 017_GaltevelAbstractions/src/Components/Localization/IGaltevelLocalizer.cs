namespace Galtevel.Abstractions.Components.Localization;

/// <summary>The program's texts by key, with their arguments filled in.</summary>
public interface IGaltevelLocalizer
{
    string this[string key, params object?[] arguments] { get; }
}
