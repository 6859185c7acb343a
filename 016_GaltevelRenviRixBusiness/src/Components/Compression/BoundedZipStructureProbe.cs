/*
 * Locates a ZIP archive stored inside a file, usually after an opaque prefix, or, when the caller
 * asks, one that starts at byte zero. FindStructureAsync scans the last 128 KiB for
 * end-of-central-directory signatures and validates each candidate, including an optional ZIP64
 * locator and record. It then walks the central directory and checks every entry against its local
 * header and name. All reads go through one local helper that charges a shared 384 KiB budget.
 * Exactly one valid candidate yields a descriptor holding offsets and SHA-256 hashes; a second one
 * throws. FindPrefixAsync keeps only the prefix offset and caps it at 512 MiB.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;

namespace Galtevel.RenviRix.Business.Components.Compression;

internal static class BoundedZipStructureProbe
{
    // The opening must be intentionally cheaper than downloading the rejected member. If a valid opaque
    // prefix is too large to inspect comfortably, failing immediately is the point of the safeguard.
    internal const long MaximumPrefixBytes = 512L << 20;
    /// <summary>
    /// Total bytes one FindStructureAsync call may read, summed over the head, the tail, every
    /// central directory read and every local header read.
    /// </summary>
    internal const int MaximumReadBytes = 384 << 10;

    private const int TailBytes = 128 << 10;
    private const int MaximumTrailingBytes = 32 << 10;
    private const int MaximumCentralBytes = 64 << 10;
    private const int MaximumEntries = 128;
    private const int MaximumSelectedStandaloneEntries = 512;
    /// <summary>
    /// A central entry has 46 fixed bytes and a name of at least one byte, so a directory of N
    /// bytes can hold at most N / 47 entries.
    /// </summary>
    private const int MinimumCentralEntryBytes = 47;
    private const int MaximumLocalHeaderBytes = 4096;
    /// <summary>
    /// More than four end-record signatures in the tail throws instead of being skipped.
    /// </summary>
    private const int MaximumEndCandidates = 4;

    /// <summary>
    /// With the default flags, a returned offset is always positive, because a zero prefix is
    /// rejected unless standalone mode applies; null means no ZIP was confirmed.
    /// </summary>
    internal static async Task<long?> FindPrefixAsync(string path, long expectedLength, CancellationToken ct)
    {
        var structure = await FindStructureAsync(path, expectedLength, ct);
        if (structure?.ZipOffset >= MaximumPrefixBytes)
            throw new ArchiveFormatProbeIncompleteException("ZIP structure was confirmed, but its media prefix exceeds the archive tool's bounded opening limit. Keep the files for manual processing or a future compatible tool; downloading them again will not remove this limitation.", "ArchiveProbePrefixLimit");
        return structure?.ZipOffset;
    }

    internal static async Task<ZipStructureDescriptor?> FindStructureAsync(
        string path,
        long expectedLength,
        CancellationToken ct,
        bool requireImageHeader = false,
        bool includeStandaloneZip = false,
        bool verifySelectedStandaloneZip = false)
    {
        // A buffer size of 1 effectively turns off FileStream buffering, since reads jump between
        // distant offsets. The length check detects a file that differs from what the caller
        // measured.
        await using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1,
            FileOptions.Asynchronous | FileOptions.RandomAccess);
        if (file.Length != expectedLength) throw new InvalidDataException("The archive input changed during discovery.");

        var readBytes = 0;
        // Returns null for a range outside the file without charging the budget; the comparison is
        // written as expectedLength - count to avoid overflowing offset + count. Throws once the
        // cumulative byte count would pass MaximumReadBytes.
        async Task<byte[]?> ReadExactAtAsync(long offset, int count)
        {
            ct.ThrowIfCancellationRequested();
            if (offset < 0 || count < 0 || offset > expectedLength - count)
                return null;
            if (count > MaximumReadBytes - readBytes)
                throw new ArchiveFormatProbeIncompleteException("Archive structure discovery exceeded its read limit. Revise the extraction step.", "ArchiveProbeIncomplete");
            readBytes += count;
            var bytes = new byte[count];
            file.Position = offset;
            await file.ReadExactlyAsync(bytes, ct);
            return bytes;
        }

        var head = await ReadExactAtAsync(0, (int)Math.Min(512, expectedLength));
        // Standalone mode applies only when the caller opts in and the file begins with a
        // local-header signature; otherwise a recognised container header, or a requested
        // standalone check on a non-ZIP file, gives null.
        var standaloneZip = (includeStandaloneZip || verifySelectedStandaloneZip) &&
                            head.AsSpan().StartsWith("PK\x03\x04"u8);
        if (!standaloneZip && (verifySelectedStandaloneZip || ArchiveSignature.HasKnownContainerHeader(head)))
            return null;
        // When required, the file must start with one of the two listed image signatures.
        if (requireImageHeader && !head.AsSpan().StartsWith(new[] { (byte)0x89, (byte)0x50, (byte)0x4e, (byte)0x47, (byte)0x0d, (byte)0x0a, (byte)0x1a, (byte)0x0a }) &&
            !head.AsSpan().StartsWith(new[] { (byte)0xff, (byte)0xd8, (byte)0xff }))
            return null;
        // For files under 128 KiB the tail is the whole file; for an empty file it is empty, the
        // scan loop never runs and the result is null.
        var tailStart = Math.Max(0, expectedLength - TailBytes);
        var tail = await ReadExactAtAsync(tailStart, (int)(expectedLength - tailStart));

        ZipStructureDescriptor? found = null;
        int candidates = 0;
        var remainingStandaloneEntries = MaximumSelectedStandaloneEntries;
        // 22 is the fixed size of an end-of-central-directory record, so only positions where a
        // full record fits are tested.
        for (var scan = 0; scan <= tail.Length - 22; scan++)
        {
            ct.ThrowIfCancellationRequested();
            if (BinaryPrimitives.ReadUInt32LittleEndian(tail.AsSpan(scan)) != 0x06054b50)
                continue;
            if (++candidates > MaximumEndCandidates)
                throw new ArchiveFormatProbeIncompleteException("The selected file has ambiguous archive end records. Revise the extraction step.", "ArchiveProbeIncomplete");

            var eocd = tailStart + scan;
            var commentLength = BinaryPrimitives.ReadUInt16LittleEndian(tail.AsSpan(scan + 20));
            // Bytes left after the record and its comment; a negative value means the comment runs
            // past the end of the file.
            var trailing = expectedLength - (eocd + 22L + commentLength);
            if (trailing is < 0 or > MaximumTrailingBytes)
                continue;
            // Both disk-number fields must be zero, so multi-disk archives are skipped.
            if (BinaryPrimitives.ReadUInt16LittleEndian(tail.AsSpan(scan + 4)) != 0 ||
                BinaryPrimitives.ReadUInt16LittleEndian(tail.AsSpan(scan + 6)) != 0)
                continue;

            ulong count = BinaryPrimitives.ReadUInt16LittleEndian(tail.AsSpan(scan + 10));
            ulong centralSize = BinaryPrimitives.ReadUInt32LittleEndian(tail.AsSpan(scan + 12));
            ulong centralDistance = BinaryPrimitives.ReadUInt32LittleEndian(tail.AsSpan(scan + 16));
            var end = eocd;
            var zip64 = false;

            // A ZIP64 locator is 20 bytes and sits directly before the end record; the 56-byte
            // ZIP64 record must sit directly before the locator, hence scan - 76. The record must
            // declare size 44 (no extensible data), a single disk and zero disk numbers.
            if (scan >= 20 &&
                BinaryPrimitives.ReadUInt32LittleEndian(tail.AsSpan(scan - 20)) == 0x07064b50)
            {
                var endOffset = scan - 76;
                if (endOffset < 0 ||
                    BinaryPrimitives.ReadUInt32LittleEndian(tail.AsSpan(endOffset)) != 0x06064b50 ||
                    BinaryPrimitives.ReadUInt64LittleEndian(tail.AsSpan(endOffset + 4)) != 44 ||
                    BinaryPrimitives.ReadUInt32LittleEndian(tail.AsSpan(scan - 16)) != 0 ||
                    BinaryPrimitives.ReadUInt32LittleEndian(tail.AsSpan(scan - 4)) != 1 ||
                    BinaryPrimitives.ReadUInt32LittleEndian(tail.AsSpan(endOffset + 16)) != 0 ||
                    BinaryPrimitives.ReadUInt32LittleEndian(tail.AsSpan(endOffset + 20)) != 0)
                    continue;

                var legacyEntries = BinaryPrimitives.ReadUInt64LittleEndian(tail.AsSpan(endOffset + 32));
                var legacyCentralSize = BinaryPrimitives.ReadUInt64LittleEndian(tail.AsSpan(endOffset + 40));
                var legacyCentralDistance = BinaryPrimitives.ReadUInt64LittleEndian(tail.AsSpan(endOffset + 48));
                // Each legacy field must either hold its sentinel or repeat the ZIP64 value, and
                // the entries-on-disk count must equal the total.
                if (BinaryPrimitives.ReadUInt64LittleEndian(tail.AsSpan(endOffset + 24)) != legacyEntries ||
                    !Mirror(BinaryPrimitives.ReadUInt16LittleEndian(tail.AsSpan(scan + 8)), legacyEntries, ushort.MaxValue) ||
                    !Mirror(count, legacyEntries, ushort.MaxValue) ||
                    !Mirror(centralSize, legacyCentralSize, uint.MaxValue) ||
                    !Mirror(centralDistance, legacyCentralDistance, uint.MaxValue))
                    continue;

                count = legacyEntries;
                centralSize = legacyCentralSize;
                centralDistance = legacyCentralDistance;
                zip64 = true;
                // The central directory ends where the ZIP64 record starts, so that becomes the
                // reference end.
                end = tailStart + endOffset;
                if (legacyCentralSize > (ulong)end || legacyCentralDistance > (ulong)(end - (long)legacyCentralSize))
                    continue;
                // The locator's record offset must equal size plus distance; that is, in archive
                // coordinates the record must follow the directory directly.
                if (BinaryPrimitives.ReadUInt64LittleEndian(tail.AsSpan(scan - 12)) != legacyCentralSize + legacyCentralDistance)
                    continue;
            }
            else if (count == ushort.MaxValue ||
                centralSize == uint.MaxValue ||
                centralDistance == uint.MaxValue ||
                BinaryPrimitives.ReadUInt16LittleEndian(tail.AsSpan(scan + 8)) != count)
                continue;

            // Rejects zero entries, more entries than the size allows, directories over 64 KiB,
            // and sizes or distances reaching past the reference end.
            if (count == 0 || count > centralSize / MinimumCentralEntryBytes || centralSize > MaximumCentralBytes ||
                centralSize > (ulong)end || centralDistance > (ulong)(end - (long)centralSize))
                continue;

            // Example: a 1000-byte prefix before a ZIP whose 300-byte directory was written at
            // archive offset 5000 puts the reference end at 6300. centralStart is then 6000 and
            // prefix is 6000 - 5000 = 1000.
            var centralStart = end - (long)centralSize;
            var prefix = centralStart - (long)centralDistance;
            // A zero prefix is required in standalone mode and forbidden otherwise; centralStart
            // <= prefix leaves no room for any member data.
            if ((prefix == 0) != standaloneZip || centralStart <= prefix ||
                count > (ulong)(verifySelectedStandaloneZip ? MaximumSelectedStandaloneEntries : MaximumEntries))
                continue;
            var central = await ReadExactAtAsync(centralStart, (int)centralSize);
            if (central is null)
                continue;

            var position = 0;
            var valid = true;
            var intervals = new List<(long Start, long End)>();
            var windowsMembers = true;
            // Entries are walked in directory order; any failure marks the candidate invalid and
            // moves the scan on.
            for (var entry = 0; entry < (int)count && valid; entry++)
            {
                if (position > central.Length - 46 || BinaryPrimitives.ReadUInt32LittleEndian(central.AsSpan(position)) !=
                    0x02014b50)
                {
                    valid = false;
                    break;
                }

                // The high byte of version-made-by is the host system; values 0 and 10 are
                // MS-DOS/FAT and NTFS in the ZIP specification, and the flag stays true only if
                // every entry matches.
                windowsMembers &= central[position + 5] is 0 or 10;
                var flags = BinaryPrimitives.ReadUInt16LittleEndian(central.AsSpan(position + 8));
                var method = BinaryPrimitives.ReadUInt16LittleEndian(central.AsSpan(position + 10));
                var crc = BinaryPrimitives.ReadUInt32LittleEndian(central.AsSpan(position + 16));
                ulong packed = BinaryPrimitives.ReadUInt32LittleEndian(central.AsSpan(position + 20));
                ulong unpacked = BinaryPrimitives.ReadUInt32LittleEndian(central.AsSpan(position + 24));
                var nameLength = BinaryPrimitives.ReadUInt16LittleEndian(central.AsSpan(position + 28));
                var extraLength = BinaryPrimitives.ReadUInt16LittleEndian(central.AsSpan(position + 30));
                var entryCommentLength = BinaryPrimitives.ReadUInt16LittleEndian(central.AsSpan(position + 32));
                ulong offset = BinaryPrimitives.ReadUInt32LittleEndian(central.AsSpan(position + 42));
                uint disk = BinaryPrimitives.ReadUInt16LittleEndian(central.AsSpan(position + 34));
                var next = position + 46L + nameLength + extraLength + entryCommentLength;
                // Rejects empty or over-1024-byte names, entries overrunning the directory, a
                // malformed ZIP64 extra, a nonzero disk, and sizes above long.MaxValue. It also
                // rejects local offsets that leave fewer than 30 bytes (a minimal local header)
                // before the directory.
                if (nameLength == 0 || nameLength > 1024 || next > central.Length ||
                    !ReadExtra(central.AsSpan(position + 46 + nameLength, extraLength), ref unpacked, ref packed, ref offset, ref disk) ||
                    disk != 0 || unpacked > long.MaxValue || offset > (ulong)(centralStart - prefix) ||
                    centralStart - prefix - (long)offset < 30)
                {
                    valid = false;
                    break;
                }

                var localStart = prefix + (long)offset;
                // The post-decrement counter is shared across all candidates, so checking the
                // 513th entry in total throws.
                if (verifySelectedStandaloneZip &&
                    remainingStandaloneEntries-- == 0)
                    throw new ArchiveFormatProbeIncompleteException("Archive structure discovery exceeded its member limit. Revise the extraction step.", "ArchiveProbeIncomplete");
                var local = await ReadExactAtAsync(localStart, 30);
                // The CRC is compared only when flag bit 3 is clear, because with that bit set the
                // real values may appear only in a trailing data descriptor.
                if (local is null ||
                    BinaryPrimitives.ReadUInt32LittleEndian(local) != 0x04034b50 ||
                    BinaryPrimitives.ReadUInt16LittleEndian(local.AsSpan(6)) != flags ||
                    BinaryPrimitives.ReadUInt16LittleEndian(local.AsSpan(8)) != method ||
                    BinaryPrimitives.ReadUInt16LittleEndian(local.AsSpan(26)) != nameLength ||
                    ((flags & 8) == 0 && BinaryPrimitives.ReadUInt32LittleEndian(local.AsSpan(14)) != crc))
                {
                    valid = false;
                    break;
                }

                var localExtraLength = BinaryPrimitives.ReadUInt16LittleEndian(local.AsSpan(28));
                var localHeaderEnd = 30 + nameLength + localExtraLength;
                // The local header must be at most 4 KiB, and header plus compressed data must end
                // before the central directory.
                if (localHeaderEnd > MaximumLocalHeaderBytes || localHeaderEnd > centralStart - localStart ||
                    packed > (ulong)(centralStart - localStart - localHeaderEnd))
                {
                    valid = false;
                    break;
                }

                var dataEnd = localStart + localHeaderEnd + (long)packed;
                // Name and local extra are read in one call; the name must match the central copy
                // byte for byte.
                var localName = await ReadExactAtAsync(localStart + 30, nameLength + localExtraLength);
                ulong localUnpacked = BinaryPrimitives.ReadUInt32LittleEndian(local.AsSpan(22));
                ulong localPacked = BinaryPrimitives.ReadUInt32LittleEndian(local.AsSpan(18));
                // Offset and disk start at zero, so ReadExtra expects only size fields in a local
                // ZIP64 extra.
                ulong localDistance = 0;
                uint localDisk = 0;
                if (localName is null ||
                    !localName.AsSpan(0, nameLength).SequenceEqual(central.AsSpan(position + 46, nameLength)) ||
                    !ReadExtra(localName.AsSpan(nameLength), ref localUnpacked, ref localPacked, ref localDistance,
                        ref localDisk) ||
                    ((flags & 8) == 0 && (localPacked != packed || localUnpacked != unpacked)))
                {
                    valid = false;
                    break;
                }

                // Each interval runs from the local header to the end of compressed data and
                // excludes any data descriptor.
                intervals.Add((localStart, dataEnd));
                position = (int)next;
            }

            // The entries must consume the directory exactly, with no leftover bytes.
            if (!valid || position != central.Length)
                continue;
            // After sorting, the first member must start exactly at the prefix and members must
            // not overlap; gaps between them are allowed.
            intervals.Sort((a, b) => a.Start.CompareTo(b.Start));
            if (intervals[0].Start != prefix)
                continue;
            for (var index = 1; index < intervals.Count; index++)
            {
                if (intervals[index].Start < intervals[index - 1].End)
                {
                    valid = false;
                    break;
                }
            }

            if (!valid)
                continue;
            // A second fully valid candidate throws rather than picking one.
            if (found is not null)
                throw new ArchiveFormatProbeIncompleteException("The selected file contains multiple plausible ZIP containers. Revise the extraction step.", "ArchiveProbeIncomplete");
            // The archive end is the position after the end record's comment; the hashes cover the
            // whole tail window and the central directory bytes read.
            found = new ZipStructureDescriptor(expectedLength, prefix, centralStart, (int)centralSize, (int)count,
                eocd + 22L + commentLength, zip64,
                Convert.ToHexString(SHA256.HashData(tail)).ToLowerInvariant(),
                Convert.ToHexString(SHA256.HashData(central)).ToLowerInvariant())
            {
                WindowsMembers = windowsMembers
            };
        }

        // A second length check catches a file that changed while it was being read.
        if (file.Length != expectedLength)
            throw new InvalidDataException("The archive input changed during discovery.");
        return found;
    }

    /// <summary>
    /// True when the legacy field holds its sentinel or equals the wide value.
    /// </summary>
    private static bool Mirror(ulong legacy, ulong value, ulong sentinel) => legacy == sentinel || legacy == value;

    /// <summary>
    /// The ZIP64 extra (id 1) must hold exactly the fields whose legacy value is a sentinel, in the
    /// order unpacked, packed, offset, disk. For example, sentinel unpacked and offset sizes give
    /// an expected length of 16, read at positions 0 and 8. Truncated blocks, a duplicate id 1, or
    /// a missing block when one is needed return false.
    /// </summary>
    private static bool ReadExtra(ReadOnlySpan<byte> extra, ref ulong unpacked, ref ulong packed, ref ulong offset, ref uint disk)
    {
        var needsUnpacked = unpacked == uint.MaxValue;
        var needsPacked = packed == uint.MaxValue;
        var needsOffset = offset == uint.MaxValue;
        var needsDisk = disk == ushort.MaxValue;
        var expected = (needsUnpacked ? 8 : 0) + (needsPacked ? 8 : 0) + (needsOffset ? 8 : 0) + (needsDisk ? 4 : 0);
        var found = false;
        var remaining = extra;
        while (remaining.Length > 0)
        {
            if (remaining.Length < 4)
                return false;
            var id = BinaryPrimitives.ReadUInt16LittleEndian(remaining);
            var length = BinaryPrimitives.ReadUInt16LittleEndian(remaining[2..]);
            if (length > remaining.Length - 4)
                return false;
            if (id == 1)
            {
                if (found || length != expected)
                    return false;
                found = true;
                var zip64 = remaining.Slice(4, length);
                var position = 0;
                if (needsUnpacked)
                {
                    unpacked = BinaryPrimitives.ReadUInt64LittleEndian(zip64[position..]);
                    position += 8;
                }

                if (needsPacked)
                {
                    packed = BinaryPrimitives.ReadUInt64LittleEndian(zip64[position..]);
                    position += 8;
                }

                if (needsOffset)
                {
                    offset = BinaryPrimitives.ReadUInt64LittleEndian(zip64[position..]);
                    position += 8;
                }

                if (needsDisk)
                {
                    disk = BinaryPrimitives.ReadUInt32LittleEndian(zip64[position..]);
                }
            }

            // Blocks with other ids are skipped by their declared length.
            remaining = remaining[(4 + length)..];
        }

        return expected == 0 || found;
    }

    private static ushort U16(byte[] bytes, int offset) => BinaryPrimitives.ReadUInt16LittleEndian(bytes.AsSpan(offset));

    private static uint U32(byte[] bytes, int offset) => BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(offset));

    private static ulong U64(byte[] bytes, int offset) => BinaryPrimitives.ReadUInt64LittleEndian(bytes.AsSpan(offset));
}
