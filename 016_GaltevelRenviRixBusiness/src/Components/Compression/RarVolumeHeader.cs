/*
 * Finds a RAR archive appended to a JPEG image and checks, from its main archive header alone,
 * that a RAR file is a single archive rather than one volume of a set. FindJpegPrefixedRar5Async
 * checks the JPEG start bytes and scans roughly the first MiB for an FF D9 pair followed directly
 * by the RAR5 signature. It then passes the bytes from that point to the byte-level
 * ConfirmsSingleArchive, which the path overload also feeds. That check verifies the header CRC
 * with Checksum and decodes RAR5 variable-length numbers with ReadNumber.
 */
using SharpCompress.Compressors.Deflate;
using System.Buffers.Binary;

namespace Galtevel.RenviRix.Business.Components.Compression;

public static class RarVolumeHeader
{
    internal const int MaximumJpegPrefixBytes = 1024 * 1024;
    private const int MaximumHeaderBytes = 64 * 1024;
    private static ReadOnlySpan<byte> Version5Marker => new byte[] { 0x52, 0x61, 0x72, 0x21, 0x1a, 0x07, 0x01, 0x00 };

    internal static async Task<long?> FindJpegPrefixedRar5Async(
        string path,
        long length,
        CancellationToken ct)
    {
        if (length < 24 || !Path.GetExtension(path).Equals(".rar", StringComparison.OrdinalIgnoreCase)) return null;
        FileStream? file = new(path, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, FileOptions.SequentialScan | FileOptions.Asynchronous);
        Exception? captured = null;
        try
        {
            var jpegMarker = new byte[3];
            await file.ReadExactlyAsync(jpegMarker, ct);
            if (jpegMarker[0] != 0xff || jpegMarker[1] != 0xd8 || jpegMarker[2] != 0xff) return null;
            long remaining = length - jpegMarker.Length;
            // The window starts at file offset 3 and is the prefix limit plus the 8 signature
            // bytes less the 3 already read, so a signature that starts at any offset up to
            // MaximumJpegPrefixBytes is read whole.
            int read = (int)Math.Min(remaining, MaximumJpegPrefixBytes + Version5Marker.Length - jpegMarker.Length);
            var window = new byte[read];
            await file.ReadExactlyAsync(window, ct);
            int marker = window.AsSpan().IndexOf(Version5Marker);
            // Only the first signature occurrence is tested, and it must directly follow the FF D9
            // pair, or the method returns null.
            if (marker < 2 || window[marker - 2] != 0xff || window[marker - 1] != 0xd9) return null;
            // Adding 3 turns a window index into a file offset: a 1000-byte JPEG ending in FF D9
            // puts the signature at window index 997 and gives offset 1000.
            int offset = marker + jpegMarker.Length;
            file.Position = offset;
            var sample = new byte[(int)Math.Min(length - offset, 64 * 1024)];
            await file.ReadExactlyAsync(sample, ct);
            return ConfirmsSingleArchive(sample, sample.Length) ? offset : null;
        }
        catch (Exception ex)
        {
            // The exception is kept until the stream is disposed asynchronously, then rethrown
            // through ExceptionDispatchInfo so its original stack trace survives.
            captured = ex;
        }
        finally
        {
            if (file is not null) await file.DisposeAsync();
        }
        if (captured is not null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(captured).Throw();
        return null;
    }

    // Parse only the RAR5/RAR4 main archive headers.
    public static bool ConfirmsSingleArchive(string path)
    {
        using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        var bytes = new byte[MaximumHeaderBytes];
        // Files shorter than 64 KiB pass only the bytes actually read, and the later length checks
        // reject headers that would run past them.
        int read = file.ReadAtLeast(bytes, bytes.Length, throwOnEndOfStream: false);
        return ConfirmsSingleArchive(bytes, read);
    }

    private static bool ConfirmsSingleArchive(byte[] buffer, int length)
    {
        var bytes = buffer.AsSpan(0, length);
        if (bytes.StartsWith(Version5Marker))
        {
            // A RAR5 header starts with a 4-byte CRC at offset 8 and then the header size as a
            // variable-length number at offset 12.
            int cursor = 12;
            if (bytes.Length <= cursor || !ReadNumber(bytes, ref cursor, out ulong headerSize) ||
                headerSize > (ulong)(bytes.Length - cursor)) return false;
            int headerEnd = cursor + (int)headerSize;
            // The CRC covers the size field through the end of the header: a size byte 0x0B at
            // offset 12 moves cursor to 13 and headerEnd to 24, so bytes 12 to 23 are checksummed.
            if (Checksum(buffer, 12, headerEnd - 8 - 4) != BinaryPrimitives.ReadUInt32LittleEndian(bytes.Slice(8, 4)))
                return false;
            Span<byte> header = bytes[..headerEnd];
            ulong extraSize = 0;
            // The header type must be 1 and the header flags 0x0002, 0x0008 and 0x0010 must be
            // clear. When flag 0x0001 is set, an extra-area size is read and must fit in the
            // header.
            if (!ReadNumber(header, ref cursor, out ulong type) || type != 1 ||
                !ReadNumber(header, ref cursor, out ulong headerFlags) || (headerFlags & 0x001a) != 0 ||
                (headerFlags & 0x0001) != 0 && !ReadNumber(header, ref cursor, out extraSize) ||
                !ReadNumber(header, ref cursor, out ulong archiveFlags) || extraSize > (ulong)(headerEnd - cursor))
                return false;
            // Either of the two low RAR5 archive flags, the volume and volume-number bits, rejects
            // the file.
            return (archiveFlags & 0x0003) == 0;
        }
        // The RAR4 signature is one byte shorter and ends in 0x00. The main header follows at
        // offset 7 with its type byte 0x73 at offset 9.
        if (!bytes.StartsWith(new byte[] { 0x52, 0x61, 0x72, 0x21, 0x1a, 0x07, 0x00 })) return false;
        if (bytes.Length < 20 || bytes[9] != 0x73) return false;
        ushort total = BinaryPrimitives.ReadUInt16LittleEndian(bytes.Slice(12, 2));
        // The header size at offset 12 must be at least 13 and fit inside the bytes after the
        // signature.
        if (total < 13 || total > bytes.Length - 7)
            return false;
        // The RAR4 header CRC is the low 16 bits of a CRC32 taken from the type byte onward,
        // stored at offset 7.
        if ((ushort)Checksum(buffer, 9, total - 2) != BinaryPrimitives.ReadUInt16LittleEndian(bytes.Slice(7, 2)))
            return false;
        // Bit 0x0001 of the main header flags marks a volume, so it must be clear.
        return (BinaryPrimitives.ReadUInt16LittleEndian(bytes.Slice(10, 2)) & 1) == 0;
    }

    private static uint Checksum(byte[] bytes, int start, int length)
    {
        var crc = new CRC32();
        crc.SlurpBlock(bytes, start, length);
        return (uint)crc.Crc32Result;
    }

    private static bool ReadNumber(ReadOnlySpan<byte> bytes, ref int cursor, out ulong value)
    {
        value = 0;
        // Decodes a little-endian base-128 number of at most ten bytes, seven bits each, with the
        // high bit meaning more follow. For example 0x85 0x01 gives 5 + (1 << 7) = 133. It fails
        // if the bytes end before a terminating byte.
        for (int shift = 0; shift < 64 && cursor < bytes.Length; shift += 7)
        {
            byte b = bytes[cursor++];
            // The tenth byte may only carry the highest bit of a 64-bit value.
            if (shift == 63 && b > 1) return false;
            value |= (ulong)(b & 0x7f) << shift;
            if ((b & 0x80) == 0) return true;
        }
        return false;
    }
}
