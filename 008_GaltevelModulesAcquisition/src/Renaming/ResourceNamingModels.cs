/*
 * Records passed in and out of renaming: preview input picks the root, provider and naming
 * options, apply input sends a plan id with chosen target names, and a preview returns that plan's
 * items.
 */
using System.Collections.Generic;

namespace Galtevel.Modules.Acquisition.Renaming;

public sealed record ResourceNamingPreviewInput(string RootPath, string ProviderId, bool UseAi,
    bool IncludeChineseTitle, string? TargetLanguage = null, string? NameTemplate = null);

public sealed record ResourceNamingApplyInput(string RootPath, string PlanId,
    IReadOnlyList<ResourceNamingSelection> Items);

public sealed record ResourceNamingSelection(string Id, string TargetName);

public sealed record ResourceNamingPreview(string PlanId, string RootPath,
    IReadOnlyList<ResourceNamingItem> Items);

/// <summary>
/// The optional flags default to false and the guide to null.
/// </summary>
public sealed record ResourceNamingItem(string Id, IReadOnlyList<string> Sources,
    string SuggestedName, string? EvidenceUrl, string Note, string Status,
    bool IsDirectoryRename = false, bool CanRegroup = false,
    ResourceNamingEpisodeGuide? EpisodeGuide = null);
