/*
 * Defaults leave WorkingName an empty string and Variables an empty dictionary; only Title starts
 * null.
 */
namespace Galtevel.Modules.Acquisition.Abstractions.Models.Domain;

/// <summary>The item an acquisition step processes.</summary>
public sealed record AcquisitionWorkItem
{
    public string? Title { get; init; }
    public string WorkingName { get; init; } = "";
    public IReadOnlyDictionary<string, string> Variables { get; init; } = new Dictionary<string, string>();
}
