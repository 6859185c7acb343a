/*
 * Validates a rename root and fingerprints a directory tree so later steps can tell whether it
 * changed. Root rejects paths that are not fully qualified, normalizes the path, checks it against
 * the storage policy, refuses links on it or any ancestor, and requires the directory to exist.
 * Capture then hashes recursively: a file contributes its length and write time, and a directory
 * contributes its write time plus each sorted child's name, kind and fingerprint. The optional
 * dictionary collects every non-metadata entry it reaches.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Galtevel.Abstractions.Components.FileSystem;

namespace Galtevel.Modules.Acquisition.Renaming;

/// <summary>
/// Reads a source path and only promises current evidence.  Callers own the filter
/// and the result belongs in that request rather than shared mutable state.
/// </summary>
internal sealed class ResourceNamingInventory(IUserStoragePolicy storage)
{
    /// <summary>
    /// Capture still hashes metadata names, but it keeps them and everything beneath them out of
    /// the visible map.
    /// </summary>
    internal static bool IsMetadata(string name)
        => name.StartsWith('.') || name is "@eaDir" or "#recycle" or "$RECYCLE.BIN" or
            "System Volume Information" or "Thumbs.db" or "desktop.ini";

    internal static void RejectLinks(string path)
    {
        // Walks from the path up to the volume root, so a link on any ancestor also throws.
        for (var node = new DirectoryInfo(path); node is not null; node = node.Parent)
            if (node.LinkTarget is not null)
                throw new IOException("RN_LINK");
    }

    public string Root(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || !Path.IsPathFullyQualified(path)) throw new ArgumentException("RN_PATH");
        // GetFullPath collapses segments such as "..", and trimming turns "C:\media\" into
        // "C:\media" before the policy check sees it.
        path = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
        storage.EnsurePathAllowed(path, UserStoragePurpose.Read);
        RejectLinks(path);
        if (!Directory.Exists(path)) throw new DirectoryNotFoundException("RN_PATH");
        return path;
    }

    public NamingSource Capture(string root, string relative, CancellationToken ct,
        Dictionary<string, NamingSource>? visible = null)
    {
        ct.ThrowIfCancellationRequested();
        var path = Path.Combine(root, relative);
        var attributes = File.GetAttributes(path);
        // A link inside the tree fails the whole capture instead of being followed.
        if (attributes.HasFlag(FileAttributes.ReparsePoint)) throw new IOException("RN_LINK");
        var directory = attributes.HasFlag(FileAttributes.Directory);
        using var buffer = new MemoryStream();
        using (var writer = new BinaryWriter(buffer, Encoding.UTF8, true))
        {
            if (directory)
            {
                storage.EnsurePathAllowed(path, UserStoragePurpose.Read);
                writer.Write(Directory.GetLastWriteTimeUtc(path).Ticks);
                // Ordinal sorting keeps the hash independent of the order the file system returns
                // entries in.
                foreach (var entry in Directory.EnumerateFileSystemEntries(path).Order(StringComparer.Ordinal))
                {
                    var name = Path.GetFileName(entry);
                    writer.Write(name);
                    // Passing null under a metadata name keeps its entire subtree out of visible,
                    // even where names below it are not metadata.
                    var child = Capture(root, relative + "/" + name, ct, IsMetadata(name) ? null : visible);
                    writer.Write(child.Directory);
                    writer.Write(child.Fingerprint);
                }
            }
            else
            {
                var file = new FileInfo(path);
                writer.Write(file.Length);
                writer.Write(file.LastWriteTimeUtc.Ticks);
            }
        }

        // GetBuffer can be longer than the data written, so only the first Length bytes are
        // hashed.
        var source = new NamingSource(relative, directory,
            Convert.ToHexString(SHA256.HashData(buffer.GetBuffer().AsSpan(0, (int)buffer.Length))));
        // Children are added before their parent, and Add throws if the same relative path is
        // already in the map.
        visible?.Add(relative, source);
        return source;
    }
}
