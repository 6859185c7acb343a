/*
 * Recognises archive formats from their leading bytes, and uses BoundedZipStructureProbe to locate
 * a ZIP inside a larger file. Each async helper sets a different one of the probe's three flags.
 * It then accepts the result only if the ZIP spans more than half the given length.
 */
using System.Text;
using Galtevel.RenviRix.Business.Components.Artifacts;
using Galtevel.RenviRix.Business.Components.General;

namespace Galtevel.RenviRix.Business.Components.Compression;

public static class ArchiveSignature
{
    /// <summary>
    /// A span shorter than a signature fails StartsWith, so an empty header returns null.
    /// </summary>
    public static string? Detect(ReadOnlySpan<byte> header)
    {
        if (header.StartsWith<byte>([0x37, 0x7A, 0xBC, 0xAF, 0x27, 0x1C])) return ".7z";
        if (header.StartsWith<byte>([0x50, 0x4B, 0x03, 0x04]) ||
            header.StartsWith<byte>([0x50, 0x4B, 0x05, 0x06]))
            return ".zip";
        if (header.StartsWith<byte>([0x52, 0x61, 0x72, 0x21, 0x1A, 0x07, 0x00]) ||
            header.StartsWith<byte>([0x52, 0x61, 0x72, 0x21, 0x1A, 0x07, 0x01, 0x00]))
            return ".rar";
        return null;
    }

    public static async Task<long?> FindDominantZipBehindImageAsync(
        string path,
        long length,
        CancellationToken ct)
    {
        var structure = await BoundedZipStructureProbe.FindStructureAsync(path, length, ct,
            true, false, false);
        // Offset 0 is rejected here. For length 1000 and ZipOffset 200, ArchiveEnd must exceed
        // 700.
        return structure is null || structure.ZipOffset <= 0 ||
               structure.ArchiveEnd - structure.ZipOffset <= length / 2
            ? null
            : structure.ZipOffset;
    }

    public static async Task<long?> FindDominantZipAsync(string path, long length,
        CancellationToken ct)
    {
        var structure = await BoundedZipStructureProbe.FindStructureAsync(path, length, ct,
            false, true, false);
        // Offset 0 is accepted here. Integer division means length 5 needs a span of more than 2
        // bytes.
        return structure is null || structure.ArchiveEnd - structure.ZipOffset <= length / 2
            ? null
            : structure.ZipOffset;
    }

    public static async Task<bool> IsCompleteStandaloneZipAsync(
        string path,
        long length,
        CancellationToken ct)
    {
        var structure = await BoundedZipStructureProbe.FindStructureAsync(path, length, ct,
            false, false, true);
        // For length 1000 the ZIP must start at 0 and ArchiveEnd must be at least 501.
        return structure is not null && structure.ZipOffset == 0 &&
               structure.ArchiveEnd > length / 2;
    }

    /// <summary>
    /// The length guards keep the "BZh" digit check and the slice at offset 257 from reading past a
    /// short header.
    /// </summary>
    internal static bool HasKnownContainerHeader(ReadOnlySpan<byte> header) =>
        Detect(header) is not null ||
        header.StartsWith<byte>([0x50, 0x4B, 0x07, 0x08]) ||
        header.StartsWith<byte>([0x1F, 0x8B, 0x08]) ||
        header.StartsWith<byte>([0xFD, 0x37, 0x7A, 0x58, 0x5A, 0x00]) ||
        (header.Length >= 4 && Encoding.ASCII.GetString(header[..3]) == "BZh" &&
         header[3] is >= (byte)'1' and <= (byte)'9') ||
        // Classic ustar carries the public five-byte magic at offset 257.
        (header.Length >= 262 && header[257..262].SequenceEqual("ustar"u8));
}

internal sealed record ZipStructureDescriptor(
    long SourceLength,
    long ZipOffset,
    long CentralDirectoryOffset,
    int CentralDirectorySize,
    int EntryCount,
    long ArchiveEnd,
    bool Zip64,
    string TailSha256,
    string CentralSha256)
{
    /// <summary>
    /// This is not part of the positional constructor, so it stays false unless the creator sets
    /// it.
    /// </summary>
    public bool WindowsMembers { get; init; }
}
