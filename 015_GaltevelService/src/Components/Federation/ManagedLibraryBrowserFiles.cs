/*
 * Pages through the image, video, audio and text files under a resource's local path, which may be
 * one file or a directory searched recursively, and decides whether a given file key may be
 * opened. List picks a scope and either calls Read once or joins several Read calls into one
 * larger page. Each Read enumerates the files again from the start and counts matches up to the
 * requested offset. Filtering combines the fixed extension lists checked by BrowserFile with the
 * optional extension set and file-name pattern built by Matcher. Path equality follows
 * PathComparison, so it ignores case only on Windows.
 */
using System.IO;
using System.Text.RegularExpressions;
using Galtevel.Abstractions.Components.Configuration;
using Galtevel.Abstractions.Extensions;
using Galtevel.Abstractions.Models.Domain;
using Galtevel.Abstractions.Models.Domain.Constants;

namespace Galtevel.Service.Components.Federation;

public static class ManagedLibraryBrowserFiles
{
    /// <summary>
    /// Read refuses larger pages; item-scope listings reach larger sizes by chaining several reads.
    /// </summary>
    public const int MaximumPageSize = 100;
    /// <summary>
    /// The highest offset Read accepts; it also limits how far the initial-path search counts.
    /// </summary>
    public const int MaximumOffset = 1_000_000;
    /// <summary>The most files an item-scope listing collects.</summary>
    public const int TotalMatchCap = 10_000;
    public const string ScopeConfigured = "configured";
    public const string ScopeAll = "all";
    public const string ScopeItem = "item";

    /// <summary>
    /// One listing by scope: configured (the effective options), all (every browser file) or item
    /// (the configured files, up to TotalMatchCap at once, read page by page).
    /// </summary>
    public static ManagedBrowserFilesPage List(Resource resource, int offset, int pageSize, string scope,
        string? initialPath, bool downloadFiles, ResourceProfilePlayableFileOptions? options, bool userOverrideActive)
    {
        // Configured and all scopes go straight to one Read, and only they honour initialPath; all
        // turns the option filter off, and any scope string other than the three constants throws.
        if (scope != ScopeItem)
            return scope is ScopeConfigured or ScopeAll
                ? Read(resource, options, offset, pageSize, CancellationToken.None, scope == ScopeAll, initialPath)
                : throw new ArgumentException("Choose a valid scope.", nameof(scope));
        // The item scope allows pages up to TotalMatchCap instead of MaximumPageSize.
        if (pageSize is < 1 or > TotalMatchCap) throw new ArgumentOutOfRangeException(nameof(pageSize));
        var items = new List<PlayableItem>();
        ManagedBrowserFilesPage page;
        do
        {
            // Each round asks for at most 100 files, starting after those already gathered:
            // pageSize 250 reads 100, 100 and then 50, and the loop stops early once a Read
            // reports nothing more.
            page = Read(resource, options, offset + items.Count, Math.Min(MaximumPageSize, pageSize - items.Count),
                CancellationToken.None);
            items.AddRange(page.Items);
        } while (page.HasMore && items.Count < pageSize);

        // The last Read supplies the remaining fields, but the offset is the caller's, and a next
        // offset appears only when the last chunk saw another matching file.
        return page with { Items = items, Offset = offset, NextOffset = page.HasMore ? offset + items.Count : null };
    }

    public static ManagedBrowserFilesPage Read(Resource resource, ResourceProfilePlayableFileOptions? options, int offset,
        int pageSize, CancellationToken ct, bool allFiles = false, string? initialPath = null)
    {
        if (offset is < 0 or > MaximumOffset || pageSize is < 1 or > MaximumPageSize)
            throw new ArgumentOutOfRangeException(nameof(offset), "Choose a page of at most 100 files.");
        // Passed into every result: true when a non-empty extension list narrows the listing.
        var nonenum = options?.Extensions is { Count: > 0 };
        // A resource without a local path yields an empty final page.
        if (!resource.HasLocalPath)
            return new([], offset, null, false, nonenum);
        var path = Path.TrimEndingDirectorySeparator(Path.GetFullPath(resource.Path!));
        var isDirectory = (File.GetAttributes(path) & FileAttributes.Directory) != 0;
        var comparison = PathComparison;
        // Reparse points are skipped, so linked folders and files are not followed, and unreadable
        // folders are skipped instead of throwing.
        var files = isDirectory
            ? Directory.EnumerateFiles(path, "*", new EnumerationOptions
            {
                RecurseSubdirectories = true, IgnoreInaccessible = true,
                AttributesToSkip = FileAttributes.ReparsePoint
            })
            : [path];
        var matches = allFiles ? _ => true : Matcher(options);
        // When initialPath names a matching file, the offset becomes the start of the page holding
        // it: position 250 with pageSize 100 gives offset 200. If the file is not found, the
        // caller's offset stands.
        if (!string.IsNullOrEmpty(initialPath))
        {
            if (initialPath.Length > 4096) throw new ArgumentException("Choose a resource file.");
            var position = 0;
            foreach (var file in files)
            {
                ct.ThrowIfCancellationRequested();
                if (!BrowserFile(file) || !matches(file)) continue;
                if (string.Equals(file.StandardizePath(), initialPath.StandardizePath(), comparison))
                {
                    offset = position / pageSize * pageSize;
                    break;
                }

                // Counting stops past MaximumOffset, so this search scans at most about a million
                // matches.
                if (++position > MaximumOffset) break;
            }
        }

        var page = new List<PlayableItem>(pageSize);
        var seen = 0;
        foreach (var file in files)
        {
            ct.ThrowIfCancellationRequested();
            if (!BrowserFile(file) || !matches(file)) continue;
            // Both loops count only files that pass both filters, so positions agree with offsets.
            if (seen++ < offset) continue;
            // A full page followed by one more match means more remain; if the files run out at
            // exactly pageSize, HasMore stays false.
            if (page.Count == pageSize)
                return new(page, offset, offset + page.Count, true, nonenum);
            page.Add(new()
            {
                Origin = DataOrigin.Filename, Key = file.StandardizePath()!,
                DisplayName = Path.GetFileName(file)
            });
        }

        return new(page, offset, null, false, nonenum);
    }

    /// <summary>
    /// True only for an existing, fully qualified browser-file path that the options accept and
    /// that is the resource file itself or lies strictly inside its directory.
    /// </summary>
    public static bool CanRead(Resource resource, ResourceProfilePlayableFileOptions? options, string? key)
    {
        if (!resource.HasLocalPath || string.IsNullOrWhiteSpace(key) || !Path.IsPathFullyQualified(key) ||
            !BrowserFile(key))
            return false;
        var path = Path.TrimEndingDirectorySeparator(Path.GetFullPath(resource.Path!));
        var target = Path.GetFullPath(key);
        var isDirectory = (File.GetAttributes(path) & FileAttributes.Directory) != 0;
        if (!isDirectory) return string.Equals(path, target, PathComparison) && Matcher(options)(target);
        // The trailing separator stops a sibling such as /lib2/x from passing as inside /lib.
        var prefix = Path.EndsInDirectorySeparator(path) ? path : path + Path.DirectorySeparatorChar;
        if (!target.StartsWith(prefix, PathComparison) || !File.Exists(target) || !Matcher(options)(target))
            return false;
        // This walks from the target up to the root and rejects the key if any entry on the way is
        // a reparse point, as Read skips them. The walk ends because the target is known to start
        // with the root prefix.
        for (var current = target; !string.Equals(current, path, PathComparison); current = Path.GetDirectoryName(current)!)
            if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0) return false;
        return true;
    }

    /// <summary>
    /// Returns false only when the key is the resource path or lies inside it; keys containing '!'
    /// and resources without a local path always return true.
    /// </summary>
    public static bool MayUseAlternateProvider(Resource resource, string key)
    {
        if (!resource.HasLocalPath || key.Contains('!')) return true;
        var path = Path.TrimEndingDirectorySeparator(Path.GetFullPath(resource.Path!));
        var target = Path.GetFullPath(key);
        var prefix = Path.EndsInDirectorySeparator(path) ? path : path + Path.DirectorySeparatorChar;
        return !string.Equals(path, target, PathComparison) && !target.StartsWith(prefix, PathComparison);
    }

    /// <summary>
    /// Only for Filename or Downloader origins and only when no extension list is set, so Matcher
    /// accepts every file and CanRead comes down to the path and browser-extension checks.
    /// </summary>
    public static bool CanExplicitlyOpenUnconfiguredFile(Resource resource, ResourceProfilePlayableFileOptions? options,
        DataOrigin origin, string key) =>
        origin is DataOrigin.Filename or DataOrigin.Downloader &&
        options?.Extensions is not { Count: > 0 } &&
        CanRead(resource, options, key);

    private static Func<string, bool> Matcher(ResourceProfilePlayableFileOptions? options)
    {
        // Without extensions no filter applies at all, and FileNamePattern is ignored as well.
        if (options?.Extensions is not { Count: > 0 }) return _ => true;
        // Entries gain a leading dot and compare without regard to case, so "mp4" and ".MP4" both
        // admit clip.mp4.
        var extensions = options.Extensions
            .Select(e => e.StartsWith('.') ? e : "." + e)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        Regex? pattern = null;
        if (!string.IsNullOrEmpty(options.FileNamePattern))
        {
            // An invalid pattern leaves pattern null, so only the extension set filters; the 250
            // ms timeout limits each match.
            try
            {
                pattern = new(options.FileNamePattern, RegexOptions.IgnoreCase, TimeSpan.FromMilliseconds(250));
            }
            catch (ArgumentException)
            {
            }
        }

        // The pattern is tested against the file name alone, not its folders.
        return path => extensions.Contains(Path.GetExtension(path)) &&
                       (pattern == null || pattern.IsMatch(Path.GetFileName(path)));
    }

    /// <summary>
    /// Checks the extension as Path.GetExtension returns it, with its leading dot, against four
    /// fixed lists, ignoring case.
    /// </summary>
    public static bool BrowserFile(string path)
    {
        var e = Path.GetExtension(path);
        return InternalOptions.ImageExtensions.Contains(e, StringComparer.OrdinalIgnoreCase) ||
               InternalOptions.VideoExtensions.Contains(e, StringComparer.OrdinalIgnoreCase) ||
               InternalOptions.AudioExtensions.Contains(e, StringComparer.OrdinalIgnoreCase) ||
               InternalOptions.TextExtensions.Contains(e, StringComparer.OrdinalIgnoreCase);
    }

    private static readonly StringComparison PathComparison =
        OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
}
