using NamingItem = Galtevel.Modules.Acquisition.Renaming.ResourceNamingItem;
using NamingSuggestion = Galtevel.Modules.Acquisition.Renaming.ResourceNamingSuggestion;

namespace Galtevel.Modules.Acquisition.Renaming;

/// <summary>
/// What a group's consequences came to.
/// </summary>
internal sealed record NamingGroup(
    NamingItem View,
    IReadOnlyList<NamingSource> Sources,
    int? ManagedId = null,
    NamingSuggestion? Suggestion = null,
    IReadOnlyDictionary<string, string>? RelativePaths = null,
    string? ExistingTarget = null,
    IReadOnlyList<string>? AuthorityPaths = null);

/// <summary>
/// A previewed selection.
/// </summary>
internal sealed record NamingPlan(
    string Root,
    Dictionary<string, NamingGroup> Groups,
    Dictionary<string, NamingSource> Entries);

/// <summary>
/// One file the apply intends to move.
/// </summary>
internal sealed record NamingMove(string From, string To, string? Staged, bool Directory);
