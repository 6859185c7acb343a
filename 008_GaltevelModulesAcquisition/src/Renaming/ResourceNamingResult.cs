/*
 * Immutable record that wraps the list of naming outcomes.
 */
namespace Galtevel.Modules.Acquisition.Renaming;

public sealed record ResourceNamingResult(IReadOnlyList<ResourceNamingOutcome> Items);
