/*
 * Defines what a naming provider receives (an entry's name, directory flag and descendants) and
 * what it returns (suggestions carrying titles, attributes and optional metadata), together with
 * the provider contract.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Galtevel.Modules.Acquisition.Renaming;

public sealed record ResourceNamingEntry(string Name, bool IsDirectory, IReadOnlyList<string> Descendants);

/// <summary>
/// Only Sources, the two titles, Attributes, EvidenceUrl and Note must be supplied; the rest
/// default to null or false.
/// </summary>
public sealed record ResourceNamingSuggestion(
    IReadOnlyList<string> Sources, string? OriginalTitle, string? ChineseTitle, IReadOnlyList<string> Attributes, string? EvidenceUrl, string? Note,
    string? WorkId = null, bool IsCompanion = false, string? ReviewNameChangeReason = null,
    IReadOnlyDictionary<string, string>? LocalizedTitles = null,
    string? Year = null, string? Season = null, string? Type = null, IReadOnlyList<string>? TechnicalAttributes = null,
    ResourceNamingEpisodeGuide? EpisodeGuide = null,
    bool RequiresUnboundEntry = false);

public interface IResourceNamingProvider
{
    string Id { get; }
    Task<IReadOnlyList<ResourceNamingSuggestion>> SuggestAsync(ResourceNamingEntry entry, bool useAi, CancellationToken ct);

    /// <summary>
    /// A provider that does not override these members reports no languages and no loose
    /// suggestions.
    /// </summary>
    Task<IReadOnlyList<string>> GetLanguagesAsync(CancellationToken ct) => Task.FromResult<IReadOnlyList<string>>([]);

    Task<IReadOnlyList<ResourceNamingSuggestion>> SuggestLooseAsync(string directoryName, IReadOnlyList<string> files, CancellationToken ct)
        => Task.FromResult<IReadOnlyList<ResourceNamingSuggestion>>([]);

}
