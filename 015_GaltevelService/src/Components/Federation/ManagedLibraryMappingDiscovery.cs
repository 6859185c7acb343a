/*
 * Validates and compares server directory paths written in Unix or Windows form, and declares the
 * records for one page of a mapping tree. Normalize turns a path into one form with forward
 * slashes and no trailing slash, and returns null when it rejects the path. Within and Name work
 * on that form, and Canonical makes Windows paths compare without regard to case.
 */
namespace Galtevel.Service.Components.Federation;

internal static class ManagedLibraryMappingPaths
{
    public const int MaximumPathChars = 4096;

    /// <summary>
    /// Windows form means a drive letter, a colon and a slash, or a leading double slash of either
    /// kind.
    /// </summary>
    public static bool IsWindows(string path) =>
        (path.Length >= 3 && char.IsAsciiLetter(path[0]) && path[1] == ':' &&
         (path[2] == '/' || path[2] == '\\')) ||
        path.StartsWith("//", StringComparison.Ordinal) ||
        path.StartsWith("\\\\", StringComparison.Ordinal);

    /// <summary>
    /// Rejects relative paths, . or .. segments, doubled slashes after the first two characters,
    /// and share paths with fewer than two parts; C:\Media\Films\ becomes C:/Media/Films.
    /// </summary>
    public static string? Normalize(string? path)
    {
        if (string.IsNullOrWhiteSpace(path) || path.Length > MaximumPathChars || path.Contains('\0')) return null;
        var windows = IsWindows(path);
        var value = windows ? path.Replace('\\', '/') : path;
        if (!(value.StartsWith('/') || (windows && value.Length >= 3 && value[1] == ':'))) return null;
        var parts = value.Split('/', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Any(x => x is "." or "..")) return null;
        if (value.StartsWith("//", StringComparison.Ordinal) && parts.Length < 2) return null;
        if (value.Length > 2 && value[2..].Contains("//", StringComparison.Ordinal) ||
            value.StartsWith("///", StringComparison.Ordinal) ||
            (value.StartsWith("//", StringComparison.Ordinal) && parts.Length < 2)) return null;
        var result = value.TrimEnd('/');
        // A bare "/" trims to empty and is restored as the root.
        if (result.Length == 0) return "/";
        // "C:/" trims to "C:" and gets its slash back, so a drive root keeps one form.
        return windows && result.Length == 2 && result[1] == ':' ? result + "/" : result;
    }

    public static string Canonical(string path) => IsWindows(path) ? path.ToUpperInvariant() : path;

    /// <summary>
    /// Root /media admits /media and /media/a but not /mediax; root / admits every Unix path.
    /// </summary>
    public static bool Within(string path, string root) =>
        Canonical(path) == Canonical(root) ||
        Canonical(path).StartsWith(Canonical(root).TrimEnd('/') + "/", StringComparison.Ordinal);

    public static string Name(string directory) => directory is "/" ? "/" : directory.TrimEnd('/').Split('/').Last();
}

public sealed record ManagedLibraryMappingTreeNode(string ServerPath, string Name, long ResourceCount, bool HasChildren);

public sealed record ManagedLibraryMappingTreePage(
    string LibraryEpoch, ManagedLibraryMappingTreeNode[] Nodes, string? NextCursor);
