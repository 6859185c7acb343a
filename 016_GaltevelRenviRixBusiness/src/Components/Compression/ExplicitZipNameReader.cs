/*
 * Checks an ordinary single-volume ZIP whose entry names use a caller-chosen code page, then
 * extracts or previews it. The constructor decodes the catalog twice with the same strict
 * encoding, once with System.IO.Compression and once with SharpCompress, and compares the two
 * entry by entry. It then screens file modes, link bits and decoded names, rejects case- or
 * normalization-colliding paths, and records one Member per entry. Entries lists the file members.
 * ReadAsync streams every member through size and CRC checks, writing either into an empty
 * destination or to Stream.Null for a preview. The reader owns the file stream and the
 * SharpCompress archive until Dispose.
 */
using System.Buffers;
using System.IO.Compression;
using System.Text;
using Galtevel.Abstractions.Components.FileSystem;
using SharpCompress.Compressors.Deflate;
using SharpCompress.Readers;

namespace Galtevel.RenviRix.Business.Components.Compression;

internal sealed class ExplicitZipNameReader : IDisposable
{
    /// <summary>
    /// Both archive views read this one stream and are opened with leave-open, so the constructor's
    /// failure path and Dispose are what close it.
    /// </summary>
    private readonly FileStream _input;
    private readonly SharpCompress.Archives.Zip.ZipArchive _archive;
    private readonly List<Member> _members = [];

    internal ExplicitZipNameReader(string path, ArchiveOpenOptions options)
    {
        if (options.TypeArgument != null) throw new ArchiveNameEncodingUnsupportedException("Explicit ZIP filename encoding does not support prefixed archives. Use automatic encoding or provide an ordinary ZIP.");
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        // The exception fallbacks make undecodable name bytes throw instead of becoming
        // replacement characters, and the same encoding object goes to both readers so their names
        // can be compared.
        var encoding = Encoding.GetEncoding((int)options.ZipFileNameCodePage!.Value, EncoderFallback.ExceptionFallback, DecoderFallback.ExceptionFallback);
        _input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        try
        {
            Span<byte> signature = stackalloc byte[4];
            // Accepts only a local file header ("PK" 3 4) or an end-of-central-directory record
            // ("PK" 5 6, an empty archive) at offset 0, which rules out archives with any leading
            // prefix.
            if (_input.Read(signature) != 4 || signature[0] != (byte)'P' || signature[1] != (byte)'K' ||
                ((signature[2] != 3 || signature[3] != 4) && (signature[2] != 5 || signature[3] != 6)))
                throw new ArchiveNameEncodingUnsupportedException("Explicit ZIP filename encoding requires an ordinary single-volume ZIP without a prefix.");
            // Read the original central directory before SharpCompress decodes the names.
            _input.Position = 0;
            using var source = new ZipArchive(_input, ZipArchiveMode.Read, true, encoding);
            // The snapshot is taken by index, so the later comparison assumes both libraries list
            // the entries in the same order. A length, CRC or directory flag that differs between
            // the two readers fails the check.
            var sourceEntries = source.Entries.Select(e => (e.Length, e.CompressedLength, e.Crc32, e.ExternalAttributes, Directory: e.FullName.EndsWith('/') || e.FullName.EndsWith('\\'))).ToArray();
            // Each reader starts from offset 0, so the stream is rewound after the first catalog
            // read.
            _input.Position = 0;
            _archive = SharpCompress.Archives.Zip.ZipArchive.Open(_input, new ReaderOptions
            {
                LeaveStreamOpen = true,
                ArchiveEncoding = new() { Default = encoding }
            });
            var entries = _archive.Entries.ToArray();
            // The 100,000 cap bounds the memory used by the per-entry name table built below.
            if (entries.Length != sourceEntries.Length || sourceEntries.Length > 100_000)
                throw new InvalidDataException("ZIP entry catalog is inconsistent or exceeds the supported entry count.");
            var names = new Dictionary<string, (string Display, bool Directory, bool File)>(StringComparer.OrdinalIgnoreCase);
            for (var i = 0; i < entries.Length; i++)
            {
                var entry = entries[i];
                if (entry.IsEncrypted) throw new ArchiveNameEncodingUnsupportedException("Explicit ZIP filename encoding currently supports unencrypted ZIP entries only. Automatic encoding retains the normal encrypted-archive support.");
                if (entry.Size < 0 || entry.Size != sourceEntries[i].Length || entry.CompressedSize != sourceEntries[i].CompressedLength ||
                    entry.IsDirectory != sourceEntries[i].Directory || (uint)entry.Crc != sourceEntries[i].Crc32)
                    throw new InvalidDataException("ZIP central-directory metadata is inconsistent.");
                // A directory carrying a size or CRC would mean payload hidden behind a directory
                // name.
                if (entry.IsDirectory && (entry.Size != 0 || entry.Crc != 0)) throw new InvalidDataException("ZIP directory entries must not contain payload data.");
                // The high 16 bits of the external attributes hold a Unix st_mode. For example,
                // 0x81A4 (a regular file with mode 644) masks to 0x8000. A mode of 0 means no Unix
                // mode was recorded. Bit 0x400 is the Windows reparse-point attribute.
                var mode = (sourceEntries[i].ExternalAttributes >> 16) & 0xF000;
                if (mode != 0 && mode != (entry.IsDirectory ? 0x4000 : 0x8000) || (sourceEntries[i].ExternalAttributes & 1024) != 0)
                    throw new InvalidDataException("ZIP links and special filesystem entries are not supported.");
                var safeName = SafeName(entry.Key!, entry.IsDirectory);
                var components = safeName.Split('/');
                // Every path prefix is registered. For "a/b.txt", "a" is a directory and "a/b.txt"
                // is a file. A later "A/c.txt" folds to the existing key "a" but has a different
                // spelling, so it throws.
                for (var c = 1; c <= components.Length; c++)
                {
                    var prefix = string.Join('/', components.Take(c));
                    var directory = c < components.Length || entry.IsDirectory;
                    var hasFileMember = c == components.Length;
                    var folded = prefix.Normalize(NormalizationForm.FormC);
                    if (names.TryGetValue(folded, out var existing))
                    {
                        // An implicit ZIP parent directory may be contributed by
                        // several children and by an optional explicit directory
                        // member, but only in the same namespace and spelling.
                        if (existing.Display != prefix || existing.Directory != directory || (hasFileMember && existing.File))
                            throw new InvalidDataException("ZIP contains colliding decoded file or directory names.");
                        // An explicit "a/" member that arrives after its children only sets the
                        // File flag. A second "a/" then fails the collision check because File is
                        // already true.
                        if (hasFileMember) names[folded] = (prefix, directory, true);
                    }
                    else names.Add(folded, (prefix, directory, hasFileMember));
                }
                _members.Add(new(entry, safeName, entry.Size, sourceEntries[i].Crc32, entry.IsDirectory));
            }
        }
        catch
        {
            // _archive is still null if SharpCompress.Open itself threw.
            _archive?.Dispose();
            _input.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Directory members are left out, so callers see only files with their validated paths and
    /// declared sizes.
    /// </summary>
    internal List<CompressedFileEntry> Entries() => _members.Where(m => !m.Directory).Select(m => new CompressedFileEntry { Path = m.Path, Size = m.Size }).ToList();

    internal async Task ReadAsync(string? destination, Action<string>? progress, CancellationToken ct)
    {
        // With a null destination the method is a dry run. Nothing is created and no I/O is
        // observed, but every member is still decompressed and checked.
        using var observed = destination is null ? null : FileIoObservationScope.Begin(false, true, false);
        if (destination is not null)
        {
            var root = new DirectoryInfo(destination);
            if (root.Exists && (root.LinkTarget is not null || root.EnumerateFileSystemInfos().Any()))
                throw new InvalidDataException("Explicit ZIP extraction requires an empty private output directory.");
            // The walk covers the destination and every existing ancestor up to the root, so a
            // link anywhere above the output is refused.
            for (var ancestor = root; ancestor is not null; ancestor = ancestor.Parent)
                if (ancestor.Exists && (ancestor.Attributes & FileAttributes.ReparsePoint) != 0)
                    throw new InvalidDataException("ZIP output directory must not pass through a filesystem link.");
            Directory.CreateDirectory(destination);
        }
        var buffer = new byte[128 * 1024];
        // The checked sum throws OverflowException if the declared sizes overflow a long.
        var total = _members.Aggregate(0L, (size, m) => checked(size + m.Size));
        long completed = 0;
        foreach (var member in _members)
        {
            ct.ThrowIfCancellationRequested();
            var outputPath = destination is null ? null : Path.Combine(destination, member.Path.Replace('/', Path.DirectorySeparatorChar));
            if (member.Directory)
            {
                if (outputPath is not null) Directory.CreateDirectory(outputPath);
                continue;
            }
            using var input = OpenMember(member);
            _ = member.Entry.IsEncrypted ? throw new ArchiveNameEncodingUnsupportedException("Encrypted local ZIP entries do not support explicit filename encoding.") : 0;
            if (outputPath is not null)
            {
                var parent = Path.GetDirectoryName(outputPath);
                if (parent is not null) Directory.CreateDirectory(parent);
            }
            // Preview validates the exact logical members and never opens an output
            // file; it still uses the identical decoder, CRC, and size checks.
            await using Stream output = outputPath is null ? Stream.Null :
                new FileStream(outputPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, buffer.Length, true);
            var crc = new CRC32();
            long written = 0;
            while (await input.ReadAsync(buffer, ct) is var count and > 0)
            {
                written = checked(written + count);
                // Reading stops as soon as the data passes the declared size, so an oversized
                // stream is cut off early.
                if (written > member.Size) throw new InvalidDataException("ZIP entry exceeds its declared uncompressed size.");
                crc.SlurpBlock(buffer, 0, count);
                await output.WriteAsync(buffer.AsMemory(0, count), ct);
                if (outputPath is not null) observed?.Add(0, count);
                // For example, total 200, completed 100 and written 50 gives 75%. An archive with
                // no bytes reports 100%.
                progress?.Invoke($"{(total == 0 ? 100 : (int)(((completed + written) * 100.0) / total))}%");
            }
            // Crc32Result is an int, so the stored uint is reinterpreted bit for bit. For example,
            // 0xFFFFFFFF compares as -1. A stream that is too short fails this check too.
            if (written != member.Size || crc.Crc32Result != unchecked((int)member.Crc)) throw new InvalidDataException("ZIP entry failed size or CRC validation.");
            completed += written;
        }
        ct.ThrowIfCancellationRequested();
    }

    private static Stream OpenMember(Member member)
    {
        try { return member.Entry.OpenEntryStream(); }
        catch (SharpCompress.Common.CryptographicException) { throw new ArchiveNameEncodingUnsupportedException("Encrypted local ZIP entries do not support explicit filename encoding."); }
        catch (NotSupportedException) { throw new ArchiveNameEncodingUnsupportedException("This ZIP entry method is not supported with explicit filename encoding. Use automatic encoding or another archive."); }
    }

    /// <summary>
    /// Shared with ExtractedZipMemberPaths. A directory "dir/" returns "dir". A file "a/" keeps its
    /// slash and fails on the empty last segment.
    /// </summary>
    internal static string SafeName(string name, bool directory)
    {
        if (string.IsNullOrEmpty(name) || name.Contains('\uFFFD') || name.Any(char.IsControl)) throw new InvalidDataException("ZIP contains an invalid decoded entry name.");
        name = name.Replace('\\', '/');
        // A directory member's one trailing slash is its archive spelling. A Unix
        // file leaf ending with a legal space or dot remains distinct from ".../".
        if (directory && name.EndsWith('/')) name = name[..^1];
        // Each segment must be non-empty, not "." or "..", without a trailing space or dot and
        // without Windows-illegal characters. The reserved-name test looks only at the text before
        // the first dot, so "con.txt" is rejected as "con".
        if (name.Split('/').Any(s => s.Length == 0 || s is "." or ".." || s.EndsWith(' ') || s.EndsWith('.') ||
            s.IndexOfAny([':', '*', '?', '"', '<', '>', '|']) >= 0 || IsReserved(s.Split('.')[0])))
            throw new InvalidDataException("ZIP contains an unsafe decoded entry path.");
        return name;
    }

    private static bool IsReserved(string name)
    {
        var upper = name.ToUpperInvariant();
        // Matches CON, PRN, AUX and NUL in any case, and four-character COM or LPT followed by one
        // digit, such as "lpt9" or "COM0".
        return upper is "CON" or "PRN" or "AUX" or "NUL" || name.Length == 4 &&
            (name.StartsWith("COM", StringComparison.OrdinalIgnoreCase) || name.StartsWith("LPT", StringComparison.OrdinalIgnoreCase)) && name[3] is >= '0' and <= '9';
    }

    public void Dispose()
    {
        _archive.Dispose();
        _input.Dispose();
    }

    /// <summary>
    /// Crc comes from the System.IO.Compression catalog, and ReadAsync checks it against the
    /// decompressed data.
    /// </summary>
    private sealed record Member(SharpCompress.Archives.Zip.ZipArchiveEntry Entry, string Path, long Size, uint Crc, bool Directory);
}

/// <summary>
/// Lets callers tell an archive this mode cannot handle apart from one that is corrupt, which is
/// reported with InvalidDataException.
/// </summary>
public sealed class ArchiveNameEncodingUnsupportedException : InvalidOperationException
{
    public ArchiveNameEncodingUnsupportedException(string message) : base(message) { }
}
