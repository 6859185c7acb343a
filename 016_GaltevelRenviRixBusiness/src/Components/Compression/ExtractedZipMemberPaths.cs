/*
 * Repairs a non-Windows extraction in which files kept whole ZIP member names containing
 * backslashes, by moving each one to the directory path those names describe. The method returns
 * false at the first doubt. It requires a single volume, a manifest whose fingerprint recomputes,
 * an archive with no offset that is flagged as having Windows members, and a one-to-one match
 * between disk files, manifest entries and ZIP entries. Before any move it rehashes the files
 * against the manifest. It then creates parent directories and moves the files without
 * overwriting.
 */
using System.IO.Compression;
using Galtevel.Modules.Workflow.Artifacts;

namespace Galtevel.RenviRix.Business.Components.Compression;

/// Moves files that a non-Windows extraction left with backslashes in their
/// names into the directories their ZIP member paths describe. Every file must
/// match both the expected manifest and the archive listing; any mismatch
/// leaves the files untouched.
public static class ExtractedZipMemberPaths
{
    public static async Task<bool> TryRestoreAsync(string root, IReadOnlyCollection<string> physicalFiles,
        ArtifactManifest expected, IReadOnlyList<string> volumes, CancellationToken ct)
    {
        // At least one extracted file must still have a backslash in its relative name. Otherwise
        // there is nothing to restore.
        if (OperatingSystem.IsWindows() || volumes.Count != 1 || expected.Entries.Count != physicalFiles.Count ||
            !physicalFiles.Any(path => Path.GetRelativePath(root, path).Contains('\\')) ||
            expected.Fingerprint != Components.Artifacts.ArtifactManifestFiles.Fingerprint(expected.Entries, expected.Directories)) return false;

        var zip = volumes[0];
        Components.Artifacts.ArtifactManifestFiles.RejectLinks(zip);
        var structure = await BoundedZipStructureProbe.FindStructureAsync(zip, new FileInfo(zip).Length, ct, false, true, false);
        if (structure is not { ZipOffset: 0, WindowsMembers: true }) return false;
        using var source = ZipFile.OpenRead(zip);
        if (source.Entries.Count != structure.EntryCount) return false;
        // Keys are NFC-normalized and compared case-insensitively, so "A.txt" and "a.txt" count as
        // duplicates and the method returns false.
        var decoded = new Dictionary<string, ZipArchiveEntry>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in source.Entries)
        {
            ct.ThrowIfCancellationRequested();
            // Directory entries are skipped; files must not be links or non-regular modes.
            if (entry.FullName.EndsWith('/') || entry.FullName.EndsWith('\\')) continue;
            var safe = ExplicitZipNameReader.SafeName(entry.FullName, false);
            var mode = entry.ExternalAttributes >> 16 & 0xF000;
            if ((entry.ExternalAttributes & 1024) != 0 || mode is not (0 or 0x8000) || !decoded.TryAdd(safe.Normalize(), entry)) return false;
        }
        if (decoded.Count != physicalFiles.Count) return false;

        Components.Artifacts.ArtifactManifestFiles.ResolveFiles(root, expected);
        var recorded = expected.Entries.ToDictionary(e => e.RelativePath, StringComparer.Ordinal);
        var names = new HashSet<string>(StringComparer.Ordinal);
        var claimed = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var moves = new List<(string Source, string Destination)>();
        foreach (var path in physicalFiles)
        {
            var sourceName = Path.GetRelativePath(root, path);
            var safe = ExplicitZipNameReader.SafeName(sourceName, false);
            // For example, a file literally named "dir\a.txt" becomes "dir/a.txt". It passes only
            // if the manifest and the ZIP both have that path with equal lengths, and its on-disk
            // name is either already safe or exactly the ZIP spelling. An unsafe name makes
            // SafeName throw rather than return false.
            if (!names.Add(safe) || !recorded.TryGetValue(safe, out var bytes) ||
                !decoded.TryGetValue(safe.Normalize(), out var zipEntry) || bytes.Length != zipEntry.Length ||
                zipEntry.FullName.Replace('\\', '/') != safe || sourceName != safe && sourceName != zipEntry.FullName) return false;
            var destination = Path.Combine(root, safe);
            Components.Artifacts.ArtifactManifestFiles.RejectLinks(destination);
            // For "dir/a.txt" the loop visits "dir/a.txt", then "dir", then an empty string, which
            // ends it. Every spelling of a folded prefix must agree across all files.
            for (var prefix = safe; prefix is not null; prefix = Path.GetDirectoryName(prefix))
            {
                if (prefix.Length == 0) break;
                var folded = prefix.Normalize();
                if (claimed.TryGetValue(folded, out var display) && display != prefix) return false;
                claimed[folded] = prefix;
                // A parent directory must not already exist as a file on disk or in the archive.
                if (prefix != safe && (File.Exists(Path.Combine(root, prefix)) || decoded.ContainsKey(folded))) return false;
            }
            // Files already at their final path are validated but not moved.
            if (sourceName == safe) continue;
            if (File.Exists(destination) || Directory.Exists(destination)) return false;
            moves.Add((path, destination));
        }
        // A false result here means no file needed to move.
        if (moves.Count == 0) return false;
        // The files on disk must still match the recorded lengths and hashes.
        var after = await Components.Artifacts.ArtifactManifestFiles.CaptureAsync(root, physicalFiles, ct, null);
        // The check runs after all validation and before the first move, so a failed hash leaves
        // every file where it was.
        if (after.Entries.Any(entry => !recorded.TryGetValue(entry.RelativePath, out var bytes) || entry.Length != bytes.Length || entry.Sha256 != bytes.Sha256)) return false;
        foreach (var (sourcePath, destination) in moves)
        {
            ct.ThrowIfCancellationRequested();
            Components.Artifacts.ArtifactManifestFiles.RejectLinks(sourcePath);
            Components.Artifacts.ArtifactManifestFiles.RejectLinks(destination);
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            // Re-check after creating the missing parent directories.
            Components.Artifacts.ArtifactManifestFiles.RejectLinks(destination);
            // Passing false means an existing destination makes the move throw instead of being
            // overwritten.
            File.Move(sourcePath, destination, false);
        }
        return true;
    }
}
