/*
 * Reads changelog.json from the program directory on every call and splits its entries into
 * releases and previews, where any hyphen in the version marks a preview. Ordering and ranges rely
 * on VersionComparer, which parses the numeric part with System.Version, so a version string that
 * does not parse makes the calling method throw.
 */
using System.Text.Json;
using Galtevel.Service.Models.View;

namespace Galtevel.Service.Components.Changelog;

/// <summary>
/// Reads the changelog shipped next to the program (changelog.json: a list of releases with
/// version, date and text). A version with a "-suffix" is a preview build.
/// </summary>
public class ChangelogService
{
    public const string FileName = "changelog.json";
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    public async Task<ChangelogIndexViewModel> GetIndexAsync(CancellationToken ct)
    {
        var entries = await ReadAsync(ct);
        // Sorted newest first, so the first release is the latest one.
        var releases = entries.Where(e => !IsPreview(e.Version)).OrderByDescending(e => e.Version, VersionComparer).ToList();
        var previews = entries.Where(e => IsPreview(e.Version)).OrderByDescending(e => e.Version, VersionComparer)
            .Select(e => e.Version).ToList();
        // Latest is null when the file holds only previews or nothing at all.
        return new ChangelogIndexViewModel(releases.FirstOrDefault()?.Version, releases, previews);
    }

    /// <summary>Released versions in (from, to]; to defaults to the latest release.</summary>
    public async Task<ChangelogRangeViewModel> GetRangeAsync(string from, string? to, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(from)) throw new ArgumentException("A start version is required.", nameof(from));
        var entries = await ReadAsync(ct);
        var releases = entries.Where(e => !IsPreview(e.Version)).OrderBy(e => e.Version, VersionComparer).ToList();
        // With no releases, to falls back to from, which gives an empty range.
        to ??= releases.LastOrDefault()?.Version ?? from;
        // For example, a range from 2.0 to 1.5 throws here.
        if (VersionComparer.Compare(from, to) > 0)
            throw new ArgumentException($"The range starts at {from}, after its end {to}.", nameof(from));
        return new ChangelogRangeViewModel(from, to, releases
            .Where(e => VersionComparer.Compare(e.Version, from) > 0 && VersionComparer.Compare(e.Version, to) <= 0)
            .ToList());
    }

    public async Task<ChangelogViewModel> GetAsync(string version, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(version)) throw new ArgumentException("A version is required.", nameof(version));
        // Matches the stored text exactly, after trimming only the argument, so "v1.2.0" does not
        // find "1.2.0".
        return (await ReadAsync(ct)).FirstOrDefault(e => e.Version == version.Trim())
               ?? throw new KeyNotFoundException($"The changelog has no version {version}.");
    }

    private static async Task<List<ChangelogViewModel>> ReadAsync(CancellationToken ct)
    {
        // A missing file throws here, because nothing is cached.
        await using var stream = File.OpenRead(Path.Combine(AppContext.BaseDirectory, FileName));
        // A JSON null becomes an empty list.
        return await JsonSerializer.DeserializeAsync<List<ChangelogViewModel>>(stream, JsonOptions, ct) ?? [];
    }

    private static bool IsPreview(string version) => version.Contains('-');

    /// <summary>Orders by the numeric part, then a preview before the release of the same number.</summary>
    private static readonly Comparer<string> VersionComparer = Comparer<string>.Create((a, b) =>
    {
        // Example: 1.2.0-beta against 1.2.0 has equal numbers, and only the first has a suffix, so
        // the result is -1 and the preview sorts before the release. Two suffixes are compared
        // ordinally, so "beta" comes before "rc". System.Version also ranks 1.2 below 1.2.0.
        var (x, y) = (Parse(a), Parse(b));
        var byNumber = x.Number.CompareTo(y.Number);
        if (byNumber != 0) return byNumber;
        if (x.Suffix == y.Suffix) return 0;
        if (x.Suffix is null) return 1;
        return y.Suffix is null ? -1 : string.CompareOrdinal(x.Suffix, y.Suffix);
    });

    private static (Version Number, string? Suffix) Parse(string version)
    {
        // Whitespace and leading 'v' characters are removed, and the split happens at the first
        // hyphen only: "v2.0.1-rc.1" gives 2.0.1 and suffix "rc.1".
        var parts = version.Trim().TrimStart('v').Split('-', 2);
        if (!Version.TryParse(parts[0], out var number))
            throw new ArgumentException($"{version} is not a version.", nameof(version));
        return (number, parts.Length > 1 ? parts[1] : null);
    }
}
