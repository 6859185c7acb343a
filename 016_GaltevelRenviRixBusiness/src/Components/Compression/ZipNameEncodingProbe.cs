/*
 * Rejects ZIP archives whose entry names could not be decoded without loss, before anything is
 * extracted. EnsureLosslessAsync checks that the bytes at the prefix offset start a ZIP and finds
 * the end-of-central-directory record in the file's tail. It then reads the directory that record
 * points to and has HasLossyNames walk its entries. Each name must be valid UTF-8 or, when not
 * flagged UTF-8, carry a matching Unicode path field checked by HasUnicodeName. Unrecognised or
 * unparsable archives return quietly, while a lossy name, a changed file or an oversized directory
 * throws.
 */
using System.Buffers.Binary;
using System.Text;
using SharpCompress.Compressors.Deflate;

namespace Galtevel.RenviRix.Business.Components.Compression;

internal static class ZipNameEncodingProbe
{
    /// <summary>
    /// The 22-byte fixed end record plus the longest comment a 16-bit length allows.
    /// </summary>
    private const int TailBytes = 22 + ushort.MaxValue;
    private const int MaximumCentralBytes = 16 * 1024 * 1024;
    private static readonly UTF8Encoding StrictUtf8 = new(false, true);

    internal static async Task EnsureLosslessAsync(string path, long prefix, CancellationToken ct)
    {
        var initial = new FileInfo(path);
        if (!initial.Exists) return;
        long length = initial.Length;
        var modified = initial.LastWriteTimeUtc;
        if (initial.Attributes.HasFlag(FileAttributes.ReparsePoint))
            throw new InvalidDataException("ZIP name inspection requires a regular file.");
        await using FileStream file = new(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1, FileOptions.RandomAccess | FileOptions.Asynchronous);
        // The prefix must leave room for a 4-byte signature, and only a local file header or an
        // empty archive's end record goes on.
        if (prefix < 0 || prefix > length - 4) return;
        var signature = new byte[4];
        file.Position = prefix;
        await file.ReadExactlyAsync(signature, ct);
        if (U32(signature, 0) is not (0x04034b50 or 0x06054b50)) return;

        // The tail never starts before the prefix, so the embedded ZIP's own bytes are all that is
        // searched.
        long tailStart = Math.Max(prefix, length - TailBytes);
        var tail = new byte[(int)(length - tailStart)];
        file.Position = tailStart;
        await file.ReadExactlyAsync(tail, ct);
        int remainingCatalogBytes = MaximumCentralBytes;
        // Candidates are tried from the end backward, and only one whose comment length reaches
        // exactly to the file end is considered.
        for (int end = tail.Length - 22; end >= 0; --end)
        {
            ct.ThrowIfCancellationRequested();
            if (U32(tail, end) != 0x06054b50 || end + 22 + U16(tail, end + 20) != tail.Length) continue;
            ushort count = U16(tail, end + 10);
            uint central = U32(tail, end + 12), offset = U32(tail, end + 16);
            // Multi-disk and ZIP64 markers are skipped, and the directory must end right at the
            // record: prefix 100, offset 5000 and size 300 require the record at byte 5400.
            if (U16(tail, end + 4) != 0 || U16(tail, end + 6) != 0 || U16(tail, end + 8) != count ||
                count == ushort.MaxValue || central == uint.MaxValue || offset == uint.MaxValue ||
                prefix + offset + central != tailStart + end) continue;
            // The budget is shared by all candidates, so repeated matches cannot read more than 16
            // MiB in total.
            if (central > remainingCatalogBytes) throw new ArchiveFormatProbeIncompleteException("ZIP filename inspection exceeded its bounded catalog limit.", nameof(Resources.Localization.ArchiveProbeIncomplete));
            remainingCatalogBytes -= (int)central;
            var directory = new byte[(int)central];
            file.Position = prefix + offset;
            await file.ReadExactlyAsync(directory, ct);
            bool? lossy = HasLossyNames(directory, count);
            // Null means the directory did not parse, so an earlier candidate is tried.
            if (lossy is null) continue;
            var current = new FileInfo(path);
            // Length and write time are compared with the values taken before reading, so no
            // verdict comes from a file that changed meanwhile.
            if (!current.Exists || file.Length != length || current.Length != length || current.LastWriteTimeUtc != modified)
                throw new InvalidDataException("The ZIP input changed during filename inspection.");
            if (lossy is false) break;
            throw new ArchiveNameEncodingUnsupportedException("The ZIP contains filename bytes that the default archive tool cannot decode without loss. Confirm the ZIP filename encoding in this extraction step. No files have been extracted or renamed.");
        }
    }

    private static bool? HasLossyNames(byte[] central, int count)
    {
        int cursor = 0;
        bool lossy = false;
        for (int index = 0; index < count; ++index)
        {
            // Each entry has a 46-byte fixed header starting with the central directory signature.
            if (cursor > central.Length - 46 || U32(central, cursor) != 0x02014b50) return null;
            ushort flags = U16(central, cursor + 8), nameLength = U16(central, cursor + 28);
            ushort extraLength = U16(central, cursor + 30), commentLength = U16(central, cursor + 32);
            long next = cursor + 46L + nameLength + extraLength + commentLength;
            if (nameLength == 0 || next > central.Length || U16(central, cursor + 34) != 0) return null;
            var original = central.AsSpan(cursor + 46, nameLength);
            var extra = central.AsSpan(cursor + 46 + nameLength, extraLength);
            // Valid UTF-8, which includes any plain ASCII name, always passes. Other bytes are
            // lossy when bit 0x0800 claims UTF-8 or no matching Unicode path field exists.
            if (!IsUtf8(original) && ((flags & 0x0800) != 0 || !HasUnicodeName(extra, original))) lossy = true;
            cursor = (int)next;
        }
        // The entries must use up the directory exactly, or the result is unknown.
        return cursor == central.Length ? lossy : null;
    }

    private static bool HasUnicodeName(ReadOnlySpan<byte> extra, ReadOnlySpan<byte> original)
    {
        for (int cursor = 0; cursor <= extra.Length - 4;)
        {
            var id = BinaryPrimitives.ReadUInt16LittleEndian(extra[cursor..]);
            int length = BinaryPrimitives.ReadUInt16LittleEndian(extra[(cursor + 2)..]);
            if (length > extra.Length - cursor - 4) return false;
            if (id == 0x7075)
            {
                var value = extra.Slice(cursor + 4, length);
                // The 0x7075 field holds a version byte of 0 or 1, the CRC32 of the original name,
                // then a non-empty UTF-8 name without NUL bytes.
                if (value.Length < 6 || value[0] > 1 || value[5..].Contains((byte)0) || !IsUtf8(value[5..])) return false;
                var crc = new CRC32();
                byte[] bytes = original.ToArray();
                crc.SlurpBlock(bytes, 0, bytes.Length);
                // Only the first 0x7075 field counts, and its CRC must match the raw name bytes.
                return crc.Crc32Result == (int)BinaryPrimitives.ReadUInt32LittleEndian(value[1..]);
            }
            cursor += 4 + length;
        }
        return false;
    }

    private static bool IsUtf8(ReadOnlySpan<byte> bytes)
    {
        try
        {
            // The strict encoding throws on the first invalid sequence instead of substituting
            // characters.
            StrictUtf8.GetCharCount(bytes);
            return true;
        }
        catch (DecoderFallbackException)
        {
            return false;
        }
    }

    private static ushort U16(byte[] bytes, int offset) => BinaryPrimitives.ReadUInt16LittleEndian(bytes.AsSpan(offset));
    private static uint U32(byte[] bytes, int offset) => BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(offset));
}
