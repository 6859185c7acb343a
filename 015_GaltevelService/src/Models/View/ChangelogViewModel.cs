namespace Galtevel.Service.Models.View;

/// <summary>One release in the changelog: its version, release date and notes.</summary>
public record ChangelogViewModel(string Version, DateTime Date, string Text);

/// <summary>The latest released version, every released version with its notes, and the preview builds' versions.</summary>
public record ChangelogIndexViewModel(
    string? LatestVersion,
    IReadOnlyList<ChangelogViewModel> Releases,
    IReadOnlyList<string> PreviewVersions);

/// <summary>The releases after From up to and including To, oldest first.</summary>
public record ChangelogRangeViewModel(string From, string To, IReadOnlyList<ChangelogViewModel> Entries);
