/*
 * Installs a 7-Zip console from a self-extracting installer file into a destination folder.
 * InstallAsync extracts into a uniquely named staging folder next to the destination, checks that
 * the staged console runs, then swaps it in, moving any existing folder aside and moving it back
 * if the swap fails. ExtractPayloadAsync finds the embedded 7z archive with FindPayloadOffset and
 * writes out only allowlisted runtime files, with each name checked by ValidateEntryName. It
 * rejects encrypted, duplicate, truncated or missing files and binaries whose machine type does
 * not match this server. The staging folder is removed in every case, and the backup only after a
 * successful swap.
 */
using System.IO.Compression;
using System.Diagnostics.CodeAnalysis;
using System.Buffers.Binary;
using System.Net.Http.Headers;
using System.Reflection.PortableExecutable;
using System.Runtime.InteropServices;
using Galtevel.RenviRix.Business.Components.Dependency.Implementations.SevenZip.Models;
using Galtevel.RenviRix.Models.Configs;
using Galtevel.RenviRix.Business.Services;
using Galtevel.Modules.StandardValue.Extensions;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using SharpCompress.Archives.SevenZip;
using SharpCompress.Common;
using SharpCompress.Common.SevenZip;

namespace Galtevel.RenviRix.Business.Components.Dependency.Implementations.SevenZip;

internal static class SevenZipWindowsInstaller
{
    /// <summary>
    /// The whole installer is read into memory, so its size is capped before reading.
    /// </summary>
    private const long MaximumInstallerBytes = 64L * 1024 * 1024;
    private const int MaximumSfxScanBytes = 4 * 1024 * 1024;
    /// <summary>
    /// A 7z start header is 32 bytes: signature, version, header CRC at +8, next-header offset at
    /// +12 and next-header length at +20.
    /// </summary>
    private const int StartHeaderLength = 32;
    private static readonly byte[] Signature = { 0x37, 0x7A, 0xBC, 0xAF, 0x27, 0x1C };

    /// <summary>
    /// Keys match case-insensitively and values give the casing written to disk. Lookup uses the
    /// whole entry path, so a file inside a subfolder never matches.
    /// </summary>
    private static readonly Dictionary<string, string> PayloadNames = new(StringComparer.OrdinalIgnoreCase)
    {
        ["7z.exe"] = "7z.exe",
        ["7z.dll"] = "7z.dll",
        ["License.txt"] = "License.txt",
        ["readme.txt"] = "readme.txt",
    };

    internal static async Task InstallAsync(
        string archivePath,
        string destination,
        ILoggerFactory loggerFactory,
        CancellationToken ct)
    {
        var logger = loggerFactory.CreateLogger(typeof(SevenZipWindowsInstaller));
        destination = Path.GetFullPath(destination);
        var parent = Path.GetDirectoryName(destination)!;
        // Staging and backup are siblings of the destination, so the later moves stay in one
        // parent directory, and the GUID keeps their names unique.
        var staging = Path.Combine(parent, $".{Path.GetFileName(destination)}.install-{Guid.NewGuid():N}");
        var backup = Path.Combine(parent, $".{Path.GetFileName(destination)}.previous-{Guid.NewGuid():N}");
        // Set only once the staged folder is in place, so the backup is deleted only after a
        // successful swap.
        var installed = false;
        try
        {
            Directory.CreateDirectory(staging);
            await ExtractPayloadAsync(
                archivePath,
                staging,
                RuntimeInformation.OSArchitecture,
                ct);

            using var probeCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The probe is limited to 15 seconds but still stops early if the caller's token is
            // cancelled.
            probeCts.CancelAfter(TimeSpan.FromSeconds(15));
            var discoverer = new SevenZipDiscoverer(loggerFactory);
            if (!(await discoverer.TryDiscoverAt(staging, probeCts.Token).ConfigureAwait(false)).HasValue)
                throw new InvalidDataException(
                    "The extracted 7-Zip console could not run. The existing installation was kept.");
            // The probe may end by its own timeout, so the caller's token is checked again before
            // the destination is touched.
            ct.ThrowIfCancellationRequested();

            var hadPrevious = Directory.Exists(destination);
            if (hadPrevious) Directory.Move(destination, backup);
            try
            {
                Directory.Move(staging, destination);
                installed = true;
            }
            catch
            {
                // If the staged folder could not be moved in, the previous installation is moved
                // back before rethrowing.
                if (hadPrevious) Directory.Move(backup, destination);
                throw;
            }
        }
        finally
        {
            // Both deletes log rather than throw, so cleanup cannot hide the original exception.
            TryDelete(staging, logger);
            if (installed) TryDelete(backup, logger);
        }
    }

    internal static async Task ExtractPayloadAsync(
        string archivePath,
        string destination,
        Architecture architecture,
        CancellationToken ct)
    {
        if (new FileInfo(archivePath).Length > MaximumInstallerBytes)
            throw new InvalidDataException("The official 7-Zip installer is unexpectedly large.");

        var bytes = await File.ReadAllBytesAsync(archivePath, ct).ConfigureAwait(false);
        // The stream views the bytes from the embedded archive's start onward, without copying
        // them.
        var sfxOffset = FindPayloadOffset(bytes);
        await using var payload = new MemoryStream(
            bytes,
            sfxOffset,
            bytes.Length - sfxOffset,
            writable: false);
        using var archive = SevenZipArchive.Open(payload);
        using var reader = archive.ExtractAllEntries();

        var extracted = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        while (reader.MoveToNextEntry())
        {
            ct.ThrowIfCancellationRequested();
            var entry = reader.Entry;
            // Each entry's name is validated before it is skipped, so one unsafe path anywhere
            // rejects the whole installer.
            var safeName = ValidateEntryName(entry.Key, entry.LinkTarget);
            if (entry.IsEncrypted)
                throw new InvalidDataException("The 7-Zip installer payload is encrypted.");
            if (entry.IsDirectory || !PayloadNames.TryGetValue(safeName, out var normalized))
                continue;
            if (!extracted.Add(normalized))
                throw new InvalidDataException("The 7-Zip installer contains duplicate runtime files.");

            // CreateNew makes the write fail if a file of that name already exists in the
            // destination.
            var output = new FileStream(
                Path.Combine(destination, normalized),
                FileMode.CreateNew,
                FileAccess.Write);
            await using var _ = output.ConfigureAwait(false);
            await using var input = reader.OpenEntryStream();
            await input.CopyToAsync(output, ct).ConfigureAwait(false);
            // Comparing the written length with the declared size catches a truncated entry.
            if (output.Length != entry.Size)
                throw new InvalidDataException("The 7-Zip installer payload is incomplete.");
        }

        // readme.txt is optional, but the other three files must be present.
        if (!extracted.Contains("7z.exe") || !extracted.Contains("7z.dll")
            || !extracted.Contains("License.txt"))
            throw new InvalidDataException("The official 7-Zip installer payload layout changed.");
        foreach (var file in new[] { "7z.exe", "7z.dll" })
        {
            await using var stream = File.OpenRead(Path.Combine(destination, file));
            using var pe = new PEReader(stream);
            // An unsupported architecture throws here, after extraction, while checking the first
            // binary.
            var expected = architecture switch
            {
                Architecture.X64 => Machine.Amd64,
                Architecture.Arm64 => Machine.Arm64,
                Architecture.X86 => Machine.I386,
                _ => throw new PlatformNotSupportedException("Unsupported Windows 7-Zip architecture."),
            };
            if (pe.PEHeaders.CoffHeader.Machine != expected)
                throw new InvalidDataException("The 7-Zip payload architecture does not match this server.");
        }
    }

    internal static int FindPayloadOffset(byte[] bytes)
    {
        // The last start offset leaves room for a full 32-byte header. For a 100-byte file the
        // offsets tried are 0 to 68. Files under 32 bytes give a negative limit, so nothing is
        // scanned and the method throws.
        var scanLength = Math.Min(bytes.Length - StartHeaderLength, MaximumSfxScanBytes);
        for (var offset = 0; offset <= scanLength; offset++)
        {
            if (!bytes.AsSpan(offset, Signature.Length).SequenceEqual(Signature)) continue;
            var crc = uint.MaxValue;
            // Computes the standard reflected CRC-32 over the 20 header bytes at +12 to +31.
            for (var i = offset + 12; i < offset + StartHeaderLength; i++)
            {
                crc ^= bytes[i];
                for (var bit = 0; bit < 8; bit++)
                    crc = (crc >> 1) ^ ((crc & 1u) == 0u ? 0u : 0xEDB88320u);
            }
            // Candidates whose CRC differs from the stored value are skipped, so a stray signature
            // match is ignored.
            if (~crc != BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(offset + 8, 4)))
                continue;
            var nextHeaderOffset = BinaryPrimitives.ReadUInt64LittleEndian(
                bytes.AsSpan(offset + 12, 8));
            var nextHeaderLength = BinaryPrimitives.ReadUInt64LittleEndian(
                bytes.AsSpan(offset + 20, 8));
            var available = (ulong)(bytes.Length - offset - StartHeaderLength);
            // Written without addition to avoid overflow. With 1000 bytes available, offset 900
            // and length 200 give 200 > 100, so the candidate is skipped.
            if (nextHeaderOffset > available || nextHeaderLength > available - nextHeaderOffset)
                continue;
            // The first offset that passes every check wins.
            return offset;
        }
        throw new InvalidDataException("The official 7-Zip installer has no valid embedded payload.");
    }

    internal static string ValidateEntryName(string? name, string? linkTarget)
    {
        if (linkTarget is not null)
            throw new InvalidDataException("Links are not supported in the 7-Zip installer payload.");
        // Backslashes are turned into slashes so that both separators are checked the same way.
        name = name?.Replace('\\', '/');
        // Rejects rooted paths, any colon and embedded nul characters.
        if (string.IsNullOrEmpty(name) || name.StartsWith('/') ||
            name.Contains(':') || name.Contains('\0'))
            throw new InvalidDataException("The 7-Zip installer contains an unsafe path.");
        foreach (var segment in name.Split('/'))
        {
            // Any "." or ".." segment throws; for example "a/../7z.exe" is rejected, while an
            // empty segment such as in "a//b" passes.
            if (segment is "." or "..")
                throw new InvalidDataException("The 7-Zip installer contains path traversal.");
        }
        // A trailing slash is dropped, so "dir/" returns "dir".
        return name.TrimEnd('/');
    }

    private static void TryDelete(string directory, ILogger logger)
    {
        try
        {
            // Only IO and access errors are swallowed and logged; any other exception propagates.
            if (Directory.Exists(directory)) Directory.Delete(directory, true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            logger.LogWarning(ex, "Could not remove 7-Zip installation work directory {Directory}", directory);
        }
    }
}
