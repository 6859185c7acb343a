/*
 * Immutable records describing one series season's episode guide: an optional absolute-number
 * range and the episodes matched for it, each tied to a source.
 */
using System.Text.Json;

namespace Galtevel.Modules.Acquisition.Renaming;

public sealed record ResourceNamingEpisodeGuide(
    string SeriesTitle,
    int Season,
    int? FirstAbsoluteNumber,
    int? LastAbsoluteNumber,
    IReadOnlyList<ResourceNamingEpisodeMatch> Episodes);

/// <summary>
/// Number and AbsoluteNumber are separate values, and AbsoluteNumber may be null.
/// </summary>
public sealed record ResourceNamingEpisodeMatch(
    string Source,
    int Number,
    int? AbsoluteNumber,
    string Numbering,
    string EvidenceUrl);
