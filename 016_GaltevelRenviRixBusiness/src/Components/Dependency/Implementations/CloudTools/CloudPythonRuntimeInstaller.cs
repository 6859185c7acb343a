/*
 * Unpacks a gzip-compressed tar of a Python runtime into a scratch folder, validates it and moves
 * it into the installation directory. Each entry passes through ValidateEntry, which keeps names
 * and link targets inside a top-level python folder. Accepted entries are rewritten into a
 * filtered tar, which is then extracted. The caller's validateRuntime check runs on the new copy
 * first and then on any existing install, which is kept if it passes and moved aside otherwise.
 * The scratch folder is deleted whatever the outcome.
 */
namespace Galtevel.RenviRix.Business.Components.Dependency.Implementations.CloudTools;

internal static class CloudPythonRuntimeInstaller
{
    internal static async Task InstallAsync(
        string archiveFile,
        string installationDirectory,
        string workingDirectory,
        Func<string, CancellationToken, Task> validateRuntime,
        CancellationToken ct)
    {
        // A new GUID-named folder per call keeps separate attempts from sharing files. The finally
        // block deletes it along with anything that was not moved out.
        var attempt = Path.Combine(workingDirectory, "extract-" + Guid.NewGuid().ToString("N"));
        if (OperatingSystem.IsWindows())
        {
            Directory.CreateDirectory(attempt);
        }
        else
        {
            Directory.CreateDirectory(attempt, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        }

        try
        {
            var filteredArchive = Path.Combine(attempt, "runtime.tar");
            await using (var archive = File.OpenRead(archiveFile))
            await using (var gzip = new System.IO.Compression.GZipStream(archive, System.IO.Compression.CompressionMode.Decompress))
            await using (var reader = new System.Formats.Tar.TarReader(gzip))
            await using (var filtered = File.Create(filteredArchive))
            await using (var writer = new System.Formats.Tar.TarWriter(filtered))
            {
                while (await reader.GetNextEntryAsync(cancellationToken: ct) is { } entry)
                {
                    // Only the older header formats get their names cut at the first NUL. PAX
                    // entries keep their names, and any NUL left in them is rejected by
                    // ValidateEntry.
                    if (entry.Format is System.Formats.Tar.TarEntryFormat.V7 or System.Formats.Tar.TarEntryFormat.Ustar or System.Formats.Tar.TarEntryFormat.Gnu)
                    {
                        entry.Name = NullTerminated(entry.Name);
                        if (entry.EntryType is System.Formats.Tar.TarEntryType.HardLink or System.Formats.Tar.TarEntryType.SymbolicLink)
                        {
                            entry.LinkName = NullTerminated(entry.LinkName);
                        }
                    }
                    var normalized = ValidateEntry(entry);
                    // Anything under python/share/terminfo is left out of the filtered archive,
                    // including the directory entry itself with or without a trailing slash.
                    if (normalized.TrimEnd('/') == "python/share/terminfo" || normalized.StartsWith("python/share/terminfo/", StringComparison.Ordinal))
                    {
                        continue;
                    }
                    await writer.WriteEntryAsync(new System.Formats.Tar.PaxTarEntry(entry), ct);
                }
            }

            var extracted = Path.Combine(attempt, "extracted");
            Directory.CreateDirectory(extracted);
            // With overwriteFiles false, extraction fails rather than replacing a file that an
            // earlier entry already wrote.
            await System.Formats.Tar.TarFile.ExtractToDirectoryAsync(filteredArchive, extracted, overwriteFiles: false, ct);
            var candidate = Path.Combine(extracted, "python");
            if (!Directory.Exists(candidate))
            {
                throw new InvalidDataException("Python archive layout changed.");
            }

            // The new copy must pass validation before the existing install is touched, so a
            // failure here leaves destination as it was.
            await validateRuntime(candidate, ct);
            ct.ThrowIfCancellationRequested();
            Directory.CreateDirectory(installationDirectory);
            var destination = Path.Combine(installationDirectory, "python");
            string quarantine = null;
            if (Directory.Exists(destination))
            {
                try
                {
                    // An existing install that passes validation is kept and the method returns.
                    // The new copy is then discarded with the scratch folder.
                    await validateRuntime(destination, ct);
                    return;
                }
                catch (Exception) when (!ct.IsCancellationRequested)
                {
                    // A failed check that is not caused by cancellation moves the old install
                    // aside under a unique name. Cancellation propagates instead.
                    quarantine = Path.Combine(installationDirectory, "python-invalid-" + Guid.NewGuid().ToString("N"));
                    Directory.Move(destination, quarantine);
                }
            }

            try
            {
                Directory.Move(candidate, destination);
            }
            catch
            {
                // If the move fails, a moved-aside old install is put back before the error is
                // rethrown, so destination is not left missing.
                if (quarantine != null)
                {
                    Directory.Move(quarantine, destination);
                }
                throw;
            }
        }
        finally
        {
            Directory.Delete(attempt, recursive: true);
        }
    }

    private static string NullTerminated(string value)
    {
        var nul = value.IndexOf('\0');
        return nul < 0 ? value : value[..nul];
    }

    private static string ValidateEntry(System.Formats.Tar.TarEntry entry)
    {
        // Rejects rooted paths, backslashes, colons and NUL characters, then splits on slashes and
        // drops empty segments, so python//bin/ yields python and bin.
        string[] Parts(string path)
        {
            if (path.StartsWith('/') || path.Contains('\\') || path.Contains(':') || path.Contains('\0'))
            {
                throw new InvalidDataException("Python archive contains an unsupported absolute path.");
            }
            return path.Split('/', StringSplitOptions.RemoveEmptyEntries);
        }

        var normalized = new List<string>();
        foreach (var part in Parts(entry.Name))
        {
            if (part == "..")
            {
                throw new InvalidDataException("Python archive contains path traversal.");
            }
            if (part != ".")
            {
                normalized.Add(part);
            }
        }
        if (normalized.Count == 0 || normalized[0] != "python")
        {
            throw new InvalidDataException("Python archive contains an unexpected root.");
        }

        var normalizedPath = string.Join('/', normalized);
        if (entry.EntryType is System.Formats.Tar.TarEntryType.HardLink or System.Formats.Tar.TarEntryType.SymbolicLink)
        {
            // A symbolic link target resolves from the link's own folder, so its last segment is
            // dropped, while a hard link target resolves from the archive root and starts empty.
            // Example: symlink python/bin/python3 with target python3.13 resolves to
            // python/bin/python3.13 and passes. Target ../../../etc pops bin, then python, then
            // finds nothing left and throws.
            var resolved = entry.EntryType == System.Formats.Tar.TarEntryType.SymbolicLink
                ? new List<string>(normalized)
                : [];
            if (entry.EntryType == System.Formats.Tar.TarEntryType.SymbolicLink)
            {
                resolved.RemoveAt(resolved.Count - 1);
            }
            foreach (var part in Parts(entry.LinkName))
            {
                if (part == "..")
                {
                    if (resolved.Count == 0) throw new InvalidDataException("Python archive link escapes its runtime.");
                    resolved.RemoveAt(resolved.Count - 1);
                }
                else if (part != ".")
                {
                    resolved.Add(part);
                }
            }
            // A target that climbs to the root and comes back down elsewhere still fails. For
            // example, ../../other/x from python/bin resolves to other/x, whose first segment is
            // not python.
            if (resolved.Count == 0 || resolved[0] != "python")
            {
                throw new InvalidDataException("Python archive link escapes its runtime.");
            }
        }
        return normalizedPath;
    }
}
