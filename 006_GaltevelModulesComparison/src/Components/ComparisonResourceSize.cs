/*
 * Measures a path for comparison scoring under a storage policy. A file gives its length, and a
 * directory gives the sum of every file beneath it, found by an iterative walk. Disallowed,
 * linked, vanished, unreadable or overflowing cases return null instead of throwing. Cancellation
 * is not caught, so it reaches the caller.
 */
using Galtevel.Abstractions.Components.FileSystem;

namespace Galtevel.Modules.Comparison.Components;

/// <summary>
/// Best-effort size of a resource: its file length, or the sum of every file it contains. Bounded by the
/// caller's token.
/// </summary>
internal static class ComparisonResourceSize
{
    /// <summary>
    /// Listing one level at a time lets the loop control the descent. Hidden and system entries are
    /// included, and access errors throw into the catch, so an inaccessible entry gives null
    /// instead of a silent undercount.
    /// </summary>
    private static readonly EnumerationOptions Children = new()
    {
        RecurseSubdirectories = false,
        IgnoreInaccessible = false,
        AttributesToSkip = FileAttributes.None
    };

    internal static long? Read(string path, IUserStoragePolicy storage, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        try
        {
            // Relative paths are refused because they would resolve against the process working
            // directory.
            if (!Path.IsPathFullyQualified(path) || !storage.IsPathAllowed(path, UserStoragePurpose.FileRead))
            {
                return null;
            }

            var attributes = File.GetAttributes(path);
            if (attributes.HasFlag(FileAttributes.ReparsePoint))
            {
                // A link could point outside the comparison's scope, so it is refused rather than resolved.
                return null;
            }

            if (!attributes.HasFlag(FileAttributes.Directory))
            {
                return new FileInfo(path).Length;
            }

            // An explicit stack instead of recursion keeps deep trees off the call stack and
            // allows a cancellation check per directory.
            var pending = new Stack<DirectoryInfo>();
            pending.Push(new DirectoryInfo(path));
            long total = 0;
            while (pending.TryPop(out var directory))
            {
                ct.ThrowIfCancellationRequested();
                // Attributes are re-read because a queued directory may have been removed or
                // replaced by a link since it was listed, and either case makes the whole size
                // unknown.
                directory.Refresh();
                if (!directory.Exists || directory.Attributes.HasFlag(FileAttributes.ReparsePoint))
                {
                    return null;
                }

                foreach (var child in directory.EnumerateFileSystemInfos("*", Children))
                {
                    ct.ThrowIfCancellationRequested();
                    // Links inside the tree add nothing and are skipped, unlike a link at the
                    // root, which gives null.
                    if (child.Attributes.HasFlag(FileAttributes.ReparsePoint))
                    {
                        continue;
                    }

                    // Under a restricted policy, one disallowed entry voids the whole result
                    // instead of reporting a partial total.
                    if (storage.IsRestricted && !storage.IsPathAllowed(child.FullName, UserStoragePurpose.FileRead))
                    {
                        return null;
                    }

                    switch (child)
                    {
                        case DirectoryInfo childDirectory:
                            pending.Push(childDirectory);
                            break;
                        case FileInfo childFile:
                            // On overflow, the checked addition throws OverflowException, which
                            // the catch turns into null.
                            total = checked(total + childFile.Length);
                            break;
                    }
                }
            }

            return total;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Security.SecurityException
                                      or OverflowException or ArgumentException or NotSupportedException)
        {
            // An unreadable, invalid or vanished path yields no size rather than failing the request.
            return null;
        }
    }
}
