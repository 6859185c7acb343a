/*
 * Decides whether a path may be deleted by checking it against a set of protected paths. Add
 * normalizes protected paths into a sorted set; DeletionName turns a candidate into a normalized
 * full path; Protection then returns "unsafe", "shared" or null for that path. A protected path
 * that fails normalization makes every later check return "unsafe".
 */
namespace Galtevel.RenviRix.Business.Services
{
    internal sealed class ResourceDeletionPaths
    {
        /// <summary>
        /// Sorted so that all descendants of a path form one contiguous range that Protection can
        /// query.
        /// </summary>
        private readonly SortedSet<string> paths = new(Comparer);
        private bool uncertain;

        /// Filesystem paths are case-insensitive on Windows and macOS
        internal static StringComparer Comparer => OperatingSystem.IsLinux() ? StringComparer.Ordinal : StringComparer.OrdinalIgnoreCase;

        /// <summary>
        /// Only these path failures are caught; any other exception propagates.
        /// </summary>
        internal static bool IsPathError(Exception e) => e is IOException or InvalidDataException or UnauthorizedAccessException
            or ArgumentException or NotSupportedException or System.Security.SecurityException;

        /// A component boundary test: "/qSe" must not match "/qSeb"
        internal static bool Within(string path, string parent)
        {
            path = Path.TrimEndingDirectorySeparator(path.Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar));
            parent = Path.TrimEndingDirectorySeparator(parent.Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar));
            return Comparer.Equals(path, parent) || path.StartsWith(
                Path.EndsInDirectorySeparator(parent) ? parent : parent + Path.DirectorySeparatorChar,
                OperatingSystem.IsLinux() ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase);
        }

        internal void Add(string path)
        {
            // Blank or relative paths are skipped without setting uncertain.
            if (string.IsNullOrWhiteSpace(path) || !Path.IsPathFullyQualified(path)) return;
            try
            {
                paths.Add(Path.TrimEndingDirectorySeparator(Path.GetFullPath(path)));
            }
            catch (Exception e) when (IsPathError(e))
            {
                uncertain = true;
            }
        }

        internal static string? DeletionName(string path)
        {
            // ".." is rejected before normalizing, so "/a/../b" gives null rather than "/b".
            if (!Path.IsPathFullyQualified(path) || path.Split([Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar]).Contains("..")) return null;
            try
            {
                var full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
                // A root has no parent directory, so "/" gives null and can never be deleted.
                return Path.GetDirectoryName(full) == null ? null : full;
            }
            catch (Exception e) when (IsPathError(e))
            {
                return null;
            }
        }

        internal string? Protection(string full)
        {
            if (uncertain) return "unsafe";
            // Walks up from full to the root: for "/a/b/c/d", a protected "/a/b/c" matches.
            for (var p = full; p != null; p = Path.GetDirectoryName(p)) if (paths.Contains(p)) return "shared";
            var prefix = full + Path.DirectorySeparatorChar;
            return paths.GetViewBetween(prefix, prefix + '\uFFFF').Min != null ? "shared" : null;
        }
    }
}
