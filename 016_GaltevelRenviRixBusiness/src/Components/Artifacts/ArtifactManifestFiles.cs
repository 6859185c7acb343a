/*
 * Records, checks and recreates the files and directories of an artifact stored under a root
 * directory. Capture opens and hashes each file, then compares length and write time against a
 * fresh FileInfo to catch changes made during hashing, and builds a manifest whose fingerprint is
 * a SHA-256 over the ordered entries and any directory list. ResolveFiles and DirectoryPaths go
 * the other way: they reject a manifest whose fingerprint does not match or whose relative paths
 * could leave the root. ValidateAsync uses them before rehashing each file and turns exceptions
 * into location states. Most path handling passes through Absolute, RelativeFile and RejectLinks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Galtevel.Modules.Workflow.Artifacts;

namespace Galtevel.RenviRix.Business.Components.Artifacts;

public static class ArtifactManifestFiles
{
    /// <summary>
    /// Duplicate detection ignores case on Windows and macOS, so "A.txt" and "a.txt" count as one
    /// path there but as two elsewhere. Sorting always uses Ordinal, so entry order does not depend
    /// on the platform.
    /// </summary>
    public static StringComparer PathComparer => OperatingSystem.IsWindows() || OperatingSystem.IsMacOS() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal;

    public static Task<ArtifactManifest> CaptureAsync(string rootDirectory, IReadOnlyCollection<string> files, CancellationToken ct = default, IReadOnlyCollection<string>? directories = null) =>
        CaptureAsync(rootDirectory, files, path => new FileInfo(path), null, ct, directories, false, null);

    /// <summary>
    /// Supplying onVerified makes capture read a content generation for each file and report every
    /// accepted entry to the callback.
    /// </summary>
    public static Task<ArtifactManifest> CaptureWithFileObservationsAsync(string rootDirectory, IReadOnlyCollection<string> files, Action<string, ArtifactManifestEntry, DateTime, string?> onVerified, CancellationToken ct) =>
        CaptureAsync(rootDirectory, files, path => new FileInfo(path), null, ct, onVerified: onVerified);

    /// <summary>
    /// Sets verifyTimestampChange, so on non-Windows systems a change to the write time alone is
    /// retried instead of failing at once.
    /// </summary>
    public static Task<ArtifactManifest> CaptureExtractedAsync(string rootDirectory, IReadOnlyCollection<string> files, CancellationToken ct, IReadOnlyCollection<string>? directories = null) =>
        CaptureAsync(rootDirectory, files, path => new FileInfo(path), null, ct, directories, true);

    /// <summary>
    /// fileInformation and hashData can be replaced by other code in this assembly. The public
    /// overloads pass a plain FileInfo and the standard content hash.
    /// </summary>
    internal static async Task<ArtifactManifest> CaptureAsync(
        string rootDirectory,
        IReadOnlyCollection<string> files,
        Func<string, FileInfo> fileInformation,
        Func<Stream, CancellationToken, ValueTask<byte[]>>? hashData = null,
        CancellationToken ct = default,
        IReadOnlyCollection<string>? directories = null,
        bool verifyTimestampChange = false,
        Func<CancellationToken, ValueTask>? onEmptyFileVerified = null,
        Action<string, ArtifactManifestEntry, DateTime, string?>? onVerified = null)
    {
        var root = Absolute(rootDirectory);
        if (files.Count == 0) throw new InvalidDataException("An artifact must contain at least one file.");
        // Sorting ordinally after normalizing makes the manifest and its fingerprint independent
        // of the order the caller passes files in.
        var ordered = files.Select(Absolute).OrderBy(x => x, StringComparer.Ordinal).ToArray();
        // Duplicates are detected after normalization, so "/r/a" and "/r/./a" are rejected as the
        // same file.
        if (ordered.Distinct(PathComparer).Count() != ordered.Length) throw new InvalidDataException("An artifact manifest must not contain duplicate paths.");
        var entries = new List<ArtifactManifestEntry>();
        foreach (var path in ordered)
        {
            ct.ThrowIfCancellationRequested();
            // The containment check runs before any file is opened, so a path outside the root
            // fails without being read.
            var relative = RelativeFile(root, path);
            RejectLinks(path);
            var information = fileInformation(path);
            // FileShare.Read lets other handles open the file only for reading while it is being
            // hashed.
            await using var stream = OpenForHash(path);
            // Size and write time come from the open handle, so they describe the file that is
            // actually hashed even if the path is swapped.
            var size = RandomAccess.GetLength(stream.SafeFileHandle);
            var written = File.GetLastWriteTimeUtc(stream.SafeFileHandle);
            var generation = onVerified is null ? null : ArtifactFileIdentity.ReadContentGeneration(stream, path);
            var hash = await (hashData?.Invoke(stream, ct) ?? ArtifactContentHash.ComputeAsync(stream, ct));
            // Runs after hashing. It returns "path", "length" or "mtime", or null when nothing
            // moved.
            var difference = Changed(path, information, stream, size, written);
            // Confirms that the open handle is still the file the path names. This is skipped when
            // the path is gone, because Changed has already reported that.
            if (verifyTimestampChange && !OperatingSystem.IsWindows() && difference != "path" && ArtifactFileIdentity.MatchesPath(stream, path) is false) throw ManifestChanged("identity");
            if (difference is not null)
            {
                // Only an mtime-only difference in timestamp-checking mode off Windows gets a
                // second read. Every other difference throws, and the tag is appended to the
                // message.
                if (!verifyTimestampChange || difference != "mtime" || OperatingSystem.IsWindows()) throw ManifestChanged(difference);
                // The second handle must be the same regular file with the same length and hash,
                // and the stored FileInfo time must now match its write time.
                await using var second = OpenForHash(path);
                if (!ArtifactFileIdentity.SameRegularFile(stream, second, path)) throw ManifestChanged("identity");
                if (RandomAccess.GetLength(second.SafeFileHandle) != size) throw ManifestChanged("length");
                var secondWritten = File.GetLastWriteTimeUtc(second.SafeFileHandle);
                var secondHash = await (hashData?.Invoke(second, ct) ?? ArtifactContentHash.ComputeAsync(second, ct));
                difference = Changed(path, information, second, size, secondWritten);
                if (difference is not null) throw ManifestChanged(difference);
                // Checked again after the second hash, because the file could be replaced while it
                // was being read.
                if (!ArtifactFileIdentity.SameRegularFile(stream, second, path)) throw ManifestChanged("identity");
                if (!hash.AsSpan().SequenceEqual(secondHash)) throw ManifestChanged("content");
            }
            // The hash is stored as lowercase hex. ResolveFiles later requires exactly 64
            // characters, the length of a SHA-256 hex string.
            var manifestEntry = new ArtifactManifestEntry(relative, size, Convert.ToHexString(hash).ToLowerInvariant());
            // Rereading the generation after hashing detects content that was rewritten while the
            // stream was read.
            if (onVerified is not null && generation != ArtifactFileIdentity.ReadContentGeneration(stream, path)) throw ManifestChanged("identity");
            onVerified?.Invoke(path, manifestEntry, written, generation);
            entries.Add(manifestEntry);
            // This hook runs only for zero-length files, after their entry has been added.
            if (size == 0 && onEmptyFileVerified is not null) await onEmptyFileVerified(ct);
        }
        // Directory paths become root-relative and sorted. A null list stays null, but null and an
        // empty list produce the same fingerprint.
        var ordered_directories = directories?.Select(path => RelativeFile(root, Absolute(path))).OrderBy(path => path, StringComparer.Ordinal).ToArray();
        var manifest = new ArtifactManifest(entries, Fingerprint(entries, ordered_directories), ordered_directories);
        // Runs after all files are captured: every recorded directory must still exist as a real
        // directory without links.
        VerifyDirectories(root, manifest);
        return manifest;
    }

    /// <summary>
    /// A buffer size of 1 disables FileStream's own buffering, so reads go straight to the handle.
    /// </summary>
    private static FileStream OpenForHash(string path) => new(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1, FileOptions.Asynchronous | FileOptions.SequentialScan);
    private static string? Changed(string path, FileInfo information, FileStream stream, long size, DateTime written)
    {
        // Refresh discards cached metadata; without it the comparison would use values from before
        // hashing.
        information.Refresh();
        RejectLinks(path);
        if (!information.Exists) return "path";
        if (size != information.Length || size != RandomAccess.GetLength(stream.SafeFileHandle)) return "length";
        return written == information.LastWriteTimeUtc && written == File.GetLastWriteTimeUtc(stream.SafeFileHandle) ? null : "mtime";
    }

    private static IOException ManifestChanged(string difference) => new($"An artifact file changed while its manifest was being recorded. ({difference})");

    public static string Fingerprint(IEnumerable<ArtifactManifestEntry> entries) => Fingerprint(entries, null);

    /// <summary>
    /// Hashes a JSON array of [relativePath, sha256] pairs in the given order, such as
    /// [["a.txt","…"]]. Lengths are not part of it. When directories are present, a marker line is
    /// added before the array, and a newline and a JSON array of the sorted directories after it.
    /// </summary>
    public static string Fingerprint(IEnumerable<ArtifactManifestEntry> entries, IReadOnlyList<string>? directories)
    {
        using var sha = SHA256.Create();
        using (var hashing = new CryptoStream(Stream.Null, sha, CryptoStreamMode.Write))
        {
            // The marker is written only for a non-empty list, so a manifest without directories
            // hashes the same as with the one-argument overload.
            if (directories?.Count > 0) hashing.Write("artifact-directories-v1\n"u8);
            using (var json = new Utf8JsonWriter(hashing))
            {
                json.WriteStartArray();
                foreach (var entry in entries)
                {
                    json.WriteStartArray(); json.WriteStringValue(entry.RelativePath); json.WriteStringValue(entry.Sha256); json.WriteEndArray();
                    // Flushing at 16 KiB keeps the writer's pending buffer bounded for manifests
                    // with many entries.
                    if (json.BytesPending >= 16 * 1024) json.Flush();
                }
                json.WriteEndArray();
            }
            if (directories is not null)
            {
                if (directories.Count > 0)
                {
                    hashing.WriteByte((byte)'\n');
                    // Directories are sorted here but entries are not, so the entry order is part
                    // of the fingerprint and the directory order is not.
                    JsonSerializer.Serialize(hashing, directories.OrderBy(path => path, StringComparer.Ordinal));
                }
            }
            // The final block must be flushed before sha.Hash holds the digest.
            hashing.FlushFinalBlock();
            return Convert.ToHexString(sha.Hash!).ToLowerInvariant();
        }
    }

    public static string Hash(string value) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value))).ToLowerInvariant();

    public static IReadOnlyList<string> ResolveFiles(string rootDirectory, ArtifactManifest manifest)
    {
        var root = Absolute(rootDirectory);
        // Structure and fingerprint are checked before any path in the manifest is used.
        if (manifest.Entries is null || manifest.Entries.Count == 0 || manifest.Entries.Any(e => e is null || e.Length < 0 || e.Sha256?.Length != 64) ||
            !string.Equals(Fingerprint(manifest.Entries, manifest.Directories), manifest.Fingerprint, StringComparison.Ordinal)) throw new InvalidDataException("The artifact manifest is invalid.");
        var paths = manifest.Entries.Select(entry =>
        {
            var relative = entry.RelativePath;
            // Rejects rooted paths, backslashes, colons and empty, "." or ".." segments, so "/x",
            // "c:x", "a//b" and "a/../b" all fail.
            if (string.IsNullOrWhiteSpace(relative) || Path.IsPathRooted(relative) || relative.Contains('\\') || relative.Contains(':') ||
                relative.Split('/').Any(part => part is "" or "." or "..")) throw new InvalidDataException("The artifact manifest contains an unsafe relative path.");
            var full = Path.GetFullPath(Path.Combine(root, relative));
            // Checks containment again on the combined full path, and discards the result.
            RelativeFile(root, full);
            return full;
        }).ToArray();
        if (paths.Distinct(PathComparer).Count() != paths.Length) throw new InvalidDataException("The artifact manifest contains duplicate paths.");
        // Directories are checked for safety here too, although only file paths are returned.
        DirectoryPaths(root, manifest);
        return paths;
    }

    public static IReadOnlyList<string> ResolveDirectories(string rootDirectory, ArtifactManifest manifest)
    {
        // DirectoryPaths does not verify the fingerprint, so ResolveFiles runs first to do that.
        ResolveFiles(rootDirectory, manifest);
        return DirectoryPaths(Absolute(rootDirectory), manifest);
    }

    private static IReadOnlyList<string> DirectoryPaths(string root, ArtifactManifest manifest)
    {
        var relativeDirectories = manifest.Directories ?? [];
        if (relativeDirectories.Count > 10_000) throw new InvalidDataException("The directory manifest exceeds its limit.");
        var fileNames = manifest.Entries.Select(file => file.RelativePath).ToHashSet(PathComparer);
        var paths = relativeDirectories.Select(relative =>
        {
            // Unlike file paths, directory paths are also rejected if they contain control
            // characters.
            if (string.IsNullOrWhiteSpace(relative) || Path.IsPathRooted(relative) || relative.Contains('\\') || relative.Contains(':') || relative.Any(char.IsControl) ||
                relative.Split('/').Any(part => part is "" or "." or "..")) throw new InvalidDataException("The directory manifest contains an unsafe relative path.");
            // Walks each prefix: for "a/b/c" it tests "a/b/c", "a/b" and "a". A recorded file at
            // any of them is a conflict.
            var prefix = relative;
            while (prefix.Length > 0)
            {
                if (fileNames.Contains(prefix)) throw new InvalidDataException("A manifest directory conflicts with a file.");
                var separator = prefix.LastIndexOf('/');
                if (separator < 0) break;
                prefix = prefix[..separator];
            }
            var full = Path.GetFullPath(Path.Combine(root, relative));
            RelativeFile(root, full);
            return full;
        }).ToArray();
        if (paths.Distinct(PathComparer).Count() != paths.Length) throw new InvalidDataException("The directory manifest contains duplicate paths.");
        return paths;
    }

    public static void VerifyDirectories(string rootDirectory, ArtifactManifest manifest)
    {
        foreach (var path in DirectoryPaths(Absolute(rootDirectory), manifest)) VerifyDirectory(path);
    }

    private static void VerifyDirectory(string path)
    {
        RejectLinks(path);
        // GetAttributes throws if the path is missing, which ValidateAsync reports as Missing or
        // Unavailable.
        if (!File.GetAttributes(path).HasFlag(FileAttributes.Directory)) throw new InvalidDataException("A recorded artifact directory was replaced with a file.");
    }

    public static void CreateDirectories(string rootDirectory, ArtifactManifest manifest)
    {
        // The first loop checks every directory before any is created, so a conflict stops the
        // call before it creates anything.
        var directories = ResolveDirectories(rootDirectory, manifest);
        RejectLinks(rootDirectory);
        foreach (var directory in directories)
        {
            RejectLinks(directory);
            if (File.Exists(directory)) throw new InvalidDataException("An artifact directory conflicts with an existing file.");
        }
        foreach (var directory in directories)
        {
            RejectLinks(directory);
            Directory.CreateDirectory(directory);
            // Checked again after creation in case a link appeared at that path in the meantime.
            RejectLinks(directory);
        }
    }

    /// <summary>
    /// Recursively finds directories with no entries, excluding the root. It returns sorted
    /// absolute paths, which CaptureAsync can take as its directories argument.
    /// </summary>
    public static IReadOnlyList<string> CaptureEmptyDirectories(string rootDirectory, CancellationToken ct = default)
    {
        var root = Absolute(rootDirectory);
        var found = new List<string>();
        var visited = 0;
        void Visit(string directory)
        {
            ct.ThrowIfCancellationRequested();
            RejectLinks(directory);
            // Every visited directory counts, including the root and non-empty ones, against the
            // 10,000 limit.
            if (++visited > 10_000) throw new InvalidDataException("The extraction directory count exceeds its limit.");
            var entries = Directory.EnumerateFileSystemEntries(directory).ToArray();
            if (entries.Length == 0 && !PathComparer.Equals(root, directory)) found.Add(directory);
            foreach (var entry in entries)
            {
                RejectLinks(entry);
                // Links are rejected before the attribute check, so a link to a directory is never
                // followed.
                if (File.GetAttributes(entry).HasFlag(FileAttributes.Directory)) Visit(entry);
            }
        }
        Visit(root);
        return found.OrderBy(path => path, StringComparer.Ordinal).ToArray();
    }

    public static Task<ArtifactValidation> ValidateAsync(string rootDirectory, ArtifactManifest manifest, CancellationToken ct = default)
        => ValidateAsync(rootDirectory, manifest, (root, files, token) => CaptureAsync(root, files, token), ct);

    internal static async Task<ArtifactValidation> ValidateAsync(
        string rootDirectory,
        ArtifactManifest manifest,
        Func<string, IReadOnlyCollection<string>, CancellationToken, Task<ArtifactManifest>> capture,
        CancellationToken ct = default)
    {
        // Keeps the last path being processed so the catch blocks can test it when the exception
        // has no file name.
        string? currentPath = null;
        try
        {
            var files = ResolveFiles(rootDirectory, manifest);
            foreach (var directory in ResolveDirectories(rootDirectory, manifest))
            {
                currentPath = directory;
                ct.ThrowIfCancellationRequested();
                VerifyDirectory(directory);
            }
            // Indexes into files line up with manifest entries because ResolveFiles maps the
            // entries in order.
            for (var index = 0; index < files.Count; index++)
            {
                currentPath = files[index];
                var path = files[index];
                ct.ThrowIfCancellationRequested();
                RejectLinks(path);
                var information = new FileInfo(path);
                // The cheap length check runs before the file is hashed.
                if (information.Length != manifest.Entries[index].Length)
                    return new ArtifactValidation(ArtifactLocationState.Corrupt, $"An artifact file has changed: {path}");
                // Capturing a single path gives a manifest with exactly one entry, hence
                // Entries[0].
                var actual = await capture(rootDirectory, [path], ct);
                if (actual.Entries[0].Sha256 != manifest.Entries[index].Sha256)
                    return new ArtifactValidation(ArtifactLocationState.Corrupt, $"An artifact file has changed: {path}");
            }
            return new ArtifactValidation(ArtifactLocationState.Available, null);
        }
        catch (FileNotFoundException ex)
        {
            // Missing is reported only when listing the parent directory confirms the file is
            // absent. Any doubt gives Unavailable.
            return new ArtifactValidation(
                IsMissingFileConfirmed(rootDirectory, ex.FileName ?? currentPath, ct) ? ArtifactLocationState.Missing : ArtifactLocationState.Unavailable,
                ex.Message);
        }
        catch (DirectoryNotFoundException ex)
        {
            return new ArtifactValidation(IsMissingFileConfirmed(rootDirectory, currentPath, ct) ? ArtifactLocationState.Missing : ArtifactLocationState.Unavailable, ex.Message);
        }
        catch (Exception ex) when (ex is InvalidDataException or ArgumentException) { return new ArtifactValidation(ArtifactLocationState.Corrupt, ex.Message); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return new ArtifactValidation(ArtifactLocationState.Unavailable, ex.Message); }
    }

    /// <summary>
    /// True only when the path is inside the root, the root and the parent are real directories
    /// without links, and the parent's listing has no matching entry. Any I/O, access or validation
    /// error gives false.
    /// </summary>
    public static bool IsMissingFileConfirmed(string rootDirectory, string? path, CancellationToken ct = default)
    {
        if (path is null) return false;
        try
        {
            ct.ThrowIfCancellationRequested();
            var root = Absolute(rootDirectory);
            path = Absolute(path);
            RelativeFile(root, path);
            var directory = Path.GetDirectoryName(path)!;
            RejectLinks(root);
            RejectLinks(directory);
            if (!File.GetAttributes(root).HasFlag(FileAttributes.Directory) || !File.GetAttributes(directory).HasFlag(FileAttributes.Directory)) return false;
            foreach (var entry in Directory.EnumerateFileSystemEntries(directory))
            {
                ct.ThrowIfCancellationRequested();
                if (PathComparer.Equals(Absolute(entry), path)) return false;
            }
            return true;
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException or ArgumentException) { return false; }
    }

    /// <summary>
    /// For example, "/data/out/" becomes "/data/out", while a relative "out" is rejected.
    /// </summary>
    public static string Absolute(string path)
    {
        if (!Path.IsPathFullyQualified(path)) throw new InvalidDataException("An artifact path must be absolute.");
        return Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
    }

    public static string RelativeFile(string rootDirectory, string path)
    {
        var relative = Path.GetRelativePath(rootDirectory, path);
        // The root itself gives ".", and a sibling gives a path like "../x". A different drive on
        // Windows gives a rooted result. A name like "..foo" still passes.
        if (Path.IsPathRooted(relative) || relative == "." || relative == ".." || relative.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal))
            throw new InvalidDataException("Every artifact file must be inside its root directory.");
        // Separators are stored as forward slashes so manifests match across platforms.
        return relative.Replace('\\', '/');
    }

    public static void RejectLinks(string path)
    {
        // A path that does not exist is treated as a directory, and the walk still climbs through
        // its parents.
        FileSystemInfo? current = File.Exists(path) ? new FileInfo(path) : new DirectoryInfo(path);
        while (current is not null)
        {
            // LinkTarget catches links even when their target is missing; the attribute test
            // applies only to entries that exist.
            if (current.LinkTarget is not null || (current.Exists && current.Attributes.HasFlag(FileAttributes.ReparsePoint))) throw new InvalidDataException("Artifact paths must not pass through symbolic links.");
            current = current is DirectoryInfo directory ? directory.Parent : ((FileInfo)current).Directory;
        }
    }
}
