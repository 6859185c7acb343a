/*
 * Tracks volumes where a download hit a LOCAL_STORAGE_FULL error, so later paths on those volumes
 * are refused with the same code. ObserveFailure maps a failed path to a volume root and stores a
 * hold for that root. BlockReason resolves a candidate path through its links and reports
 * LOCAL_STORAGE_FULL when it lands on or under a held root. The public constructor finds volumes
 * through a drive list that is cached and shared under a lock.
 */
using System.Collections.Concurrent;
using System.IO;
using Galtevel.Abstractions.Components.FileSystem;

namespace Galtevel.RenviRix.Business.Components.Downloader.Components;

public sealed class DownloadStorageAdmission
{
    /// <summary>
    /// 64L * 1024 * 1024 = 67,108,864 bytes (64 MiB).
    /// </summary>
    public const long MinimumFreeBytes = 64L * 1024 * 1024;
    /// <summary>
    /// Case-insensitive on Windows and macOS, ordinal elsewhere; used for both the dictionary keys
    /// and Within.
    /// </summary>
    private static readonly StringComparer PathComparer = OperatingSystem.IsWindows() || OperatingSystem.IsMacOS()
        ? StringComparer.OrdinalIgnoreCase
        : StringComparer.Ordinal;
    private static readonly StringComparison PathComparison = OperatingSystem.IsWindows() || OperatingSystem.IsMacOS()
        ? StringComparison.OrdinalIgnoreCase
        : StringComparison.Ordinal;

    /// <summary>
    /// Keyed by volume root; writing a root again replaces its entry, so each root has at most one
    /// hold.
    /// </summary>
    private readonly ConcurrentDictionary<string, Hold> _holds = new(PathComparer);
    private readonly ConcurrentDictionary<string, string> _admittedVolumes = new(PathComparer);
    private readonly Func<string, string> _volume;
    private readonly Func<string, long> _available;
    private readonly Action<string> _probe;
    private readonly object _mountGate = new();
    private DateTime _mountsAt;
    private string[] _mounts = Array.Empty<string>();
    private readonly bool _native;
    private sealed record Hold(Guid Id);

    public DownloadStorageAdmission()
    {
        _native = true;
        _volume = NativeVolume;
        _available = root => new DriveInfo(root).AvailableFreeSpace;
        _probe = ProbeWrite;
    }

    /// <summary>
    /// Lets callers supply volume lookup, free-space and probe delegates instead of drive queries;
    /// _native stays false.
    /// </summary>
    internal DownloadStorageAdmission(Func<string, string> volume, Func<string, long> available, Action<string> probe)
    {
        _volume = volume;
        _available = available;
        _probe = probe;
    }

    public string? BlockReason(string path)
    {
        // With no holds, nothing can block, so the filesystem is not touched.
        if (_holds.IsEmpty) return null;
        try
        {
            var full = ResolveExistingPath(path);
            var root = _volume(full);
            // A held key longer than the root counts only if it contains the path, e.g. held
            // /mnt/a/b blocks /mnt/a/b/file under root /mnt.
            return _holds.ContainsKey(root) || _holds.Keys.Any(held => held.Length > root.Length && Within(full, held))
                ? "LOCAL_STORAGE_FULL"
                : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            // If resolution fails, the unresolved path is prefix-checked against the held roots
            // instead.
            return _holds.Keys.Any(root => Within(path, root))
                ? "LOCAL_STORAGE_FULL"
                : null;
        }
    }

    public void ObserveFailure(string path, Exception error)
    {
        // Other failure codes leave the holds unchanged.
        if (LocalStorageFailures.Code(error) != "LOCAL_STORAGE_FULL") return;
        try
        {
            var full = Path.GetFullPath(path);
            // An admitted volume recorded for this exact full path wins over resolving it again.
            var root = _admittedVolumes.TryGetValue(full, out var admittedRoot) ? admittedRoot : _volume(ResolveExistingPath(full));
            _holds[root] = new Hold(Guid.NewGuid());
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
        }
    }

    private string NativeVolume(string path)
    {
        lock (_mountGate)
        {
            // The drive list is rebuilt when empty or older than 15 seconds.
            if (_mounts.Length == 0 || DateTime.UtcNow - _mountsAt > TimeSpan.FromSeconds(15))
            {
                // Longest first, so a nested mount like /mnt/data matches before /.
                _mounts = DriveInfo.GetDrives().Select(d => Path.GetFullPath(d.Name)).OrderByDescending(n => n.Length).ToArray();
                _mountsAt = DateTime.UtcNow;
            }

            return _mounts.FirstOrDefault(root => Within(path, root))
                ?? throw new LocalStorageException("LOCAL_STORAGE_UNAVAILABLE");
        }
    }

    internal static string ResolveExistingPath(string path)
    {
        var full = Path.GetFullPath(path);
        var root = Path.GetPathRoot(full) ?? string.Empty;
        var current = root;
        // Each component is checked for a link; a link replaces the built path with its final
        // target, and a broken link throws.
        var parts = full[root.Length..].Split(Path.DirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries);
        foreach (var part in parts)
        {
            current = Path.Combine(current, part);
            var directory = new DirectoryInfo(current);
            if (directory.LinkTarget is null) continue;
            var target = directory.ResolveLinkTarget(true);
            if (target is null || !target.Exists) throw new LocalStorageException("LOCAL_STORAGE_UNAVAILABLE");
            current = target.FullName;
        }
        return current;
    }

    private static bool Within(string path, string root)
    {
        // Appending the separator keeps /mnt/database from counting as within /mnt/data.
        return string.Equals(path.TrimEnd(Path.DirectorySeparatorChar), root.TrimEnd(Path.DirectorySeparatorChar), PathComparison)
            || path.StartsWith(root.EndsWith(Path.DirectorySeparatorChar) ? root : root + Path.DirectorySeparatorChar, PathComparison);
    }

    private static void ProbeWrite(string path)
    {
        var directory = path;
        // Walks up to the nearest existing ancestor directory.
        while (!Directory.Exists(directory))
            directory = Path.GetDirectoryName(directory) ?? throw new LocalStorageException("LOCAL_STORAGE_UNAVAILABLE");
        // Writes and flushes 4096 bytes to a uniquely named file; disposing deletes it, and any
        // write failure propagates.
        using var stream = new FileStream(
            Path.Combine(directory, ".galtevel-storage-probe-" + Guid.NewGuid().ToString("N")), FileMode.CreateNew,
            FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough | FileOptions.DeleteOnClose);
        stream.Write(new byte[4096]);
        stream.Flush(true);
    }
}
