/*
 * Pins one MEGAcmd Linux release per architecture, then unpacks and checks it.
 * ExtractVerifiedAsync checks the downloaded package's SHA-256, walks its ar container to the
 * single data.tar.xz member and passes the decompressed stream to ExtractTarAsync. ExtractTarAsync
 * copies only the files named in Files, under new relative names. Afterwards a JSON receipt
 * records the version, the architecture, the package hash and a hash of each extracted file.
 * VerifyInstallationAsync later recomputes those hashes to decide whether a directory still holds
 * exactly that release.
 */
using System.Formats.Tar;
using System.Security.Cryptography;
using System.Text;
using SharpCompress.Compressors.Xz;

namespace Galtevel.RenviRix.Business.Components.Dependency.Implementations.MegaCmd;

public static class MegaCmdRelease
{
    public const string Version = "2.6.0";
    public const string ReceiptName = "galtevel-release.json";
    public const string ServerFileName = "galtevel-megacmd-server";

    public sealed record Asset(string Architecture, string PackageVersion, string Sha256)
    {
        /// <summary>
        /// Any architecture other than "x64" maps to arm64; Select only ever returns the two listed
        /// assets.
        /// </summary>
        public string DebianArchitecture => Architecture == "x64" ? "amd64" : "arm64";
        public string Url => $"https://mega.nz/linux/repo/Debian_12/{DebianArchitecture}/megacmd_{PackageVersion}_{DebianArchitecture}.deb";
        /// <summary>
        /// For example, the x64 asset yields "linux-x64-2.6.0-2.1".
        /// </summary>
        public string DirectoryName => $"linux-{Architecture}-{PackageVersion}";
    }

    public static IReadOnlyList<Asset> Assets { get; } =
    [
        new("x64", "2.6.0-2.1", "f10bd96dc622a72d91b09ed66ba5a70a6c2ca7df344694b0289cf1685458db14"),
        new("arm64", "2.6.0-1.1", "7fa0cc55f09a95f7b263b5c20e81d91795cbb632578de636159762ef6a6a7a3d")
    ];

    /// <summary>
    /// Maps package paths to install-relative paths. The fully versioned shared-library names are
    /// flattened to their major-version names under lib, and the server binary is renamed to
    /// ServerFileName.
    /// </summary>
    internal static IReadOnlyDictionary<string, string> Files { get; } =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["usr/bin/mega-exec"] = "mega-exec",
            ["usr/bin/mega-cmd-server"] = ServerFileName,
            ["usr/share/doc/megacmd/copyright"] = "copyright",
            ["opt/megacmd/lib/libavcodec.so.61.19.101"] = "lib/libavcodec.so.61",
            ["opt/megacmd/lib/libavformat.so.61.7.100"] = "lib/libavformat.so.61",
            ["opt/megacmd/lib/libavutil.so.59.39.100"] = "lib/libavutil.so.59",
            ["opt/megacmd/lib/libswresample.so.5.3.100"] = "lib/libswresample.so.5",
            ["opt/megacmd/lib/libswscale.so.8.3.100"] = "lib/libswscale.so.8"
        };

    internal sealed record Receipt(string Version, string Architecture, string PackageSha256, Dictionary<string, string> Files);

    /// <summary>
    /// SingleOrDefault would also throw if two assets ever shared an architecture.
    /// </summary>
    public static Asset Select(string architecture) =>
        Assets.SingleOrDefault(a => a.Architecture == architecture)
        ?? throw new PlatformNotSupportedException("No reviewed MEGAcmd package is available for this platform.");

    internal static async Task ExtractVerifiedAsync(string archive, string destination, Asset asset, CancellationToken ct)
    {
        await using var input = File.OpenRead(archive);
        // The whole file is hashed before any parsing, so nothing from an unmatched package is
        // interpreted. ToHexString emits uppercase, hence the upper-casing of the pinned hash.
        if (Convert.ToHexString(await SHA256.HashDataAsync(input, ct)) !=
            asset.Sha256.ToUpperInvariant()) throw new InvalidDataException("MEGAcmd release checksum mismatch.");
        // Rewind after hashing, because the hash consumed the stream.
        input.Position = 0;
        var magic = new byte[8];
        await input.ReadExactlyAsync(magic, ct);
        if (Encoding.ASCII.GetString(magic) != "!<arch>\n") throw new InvalidDataException("Invalid MEGAcmd Debian archive.");
        var foundPayload = false;
        while (input.Position < input.Length)
        {
            ct.ThrowIfCancellationRequested();
            var header = new byte[60];
            await input.ReadExactlyAsync(header, ct);
            var name = Encoding.ASCII.GetString(header, 0, 16).TrimEnd(' ', '/');
            // An ar member header is 60 bytes: a 16-byte name, a decimal size at offset 48, and
            // the terminator bytes 0x60 0x0A. The size must be digits only, at most 100 MiB, and
            // must fit in the remaining file.
            if (header[58] != 0x60 || header[59] != 0x0A ||
                !long.TryParse(Encoding.ASCII.GetString(header, 48, 10).Trim(), System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture, out var size) || size < 0 || size > 100 * 1024 * 1024 ||
                input.Position + size > input.Length) throw new InvalidDataException("Invalid MEGAcmd Debian member.");
            // Members are padded to even offsets; for example, a 1001-byte member at offset 68
            // gives a next offset of 68 + 1001 + 1 = 1070.
            var next = input.Position + size + (size % 2);
            if (name == "data.tar.xz")
            {
                if (foundPayload) throw new InvalidDataException("Duplicate MEGAcmd payload.");
                foundPayload = true;
                var data = new byte[checked((int)size)];
                await input.ReadExactlyAsync(data, ct);
                using var compressed = new MemoryStream(data, writable: false);
                await using var xz = new XZStream(compressed);
                await ExtractTarAsync(xz, destination, ct);
                // Reads whatever the XZ stream still holds after the tar end, so the entire
                // compressed payload is decoded.
                await xz.CopyToAsync(Stream.Null, ct);
            }
            input.Position = next;
        }
        if (!foundPayload) throw new InvalidDataException("MEGAcmd payload is missing.");
        // Hashes are taken from the written files rather than the tar data, so the receipt
        // describes what is on disk.
        var hashes = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var relative in Files.Values)
        {
            await using var stream = File.OpenRead(Path.Combine(destination, relative));
            hashes[relative] = Convert.ToHexString(await SHA256.HashDataAsync(stream, ct));
        }
        await File.WriteAllTextAsync(Path.Combine(destination, ReceiptName),
            Newtonsoft.Json.JsonConvert.SerializeObject(new Receipt(Version, asset.Architecture, asset.Sha256, hashes)), ct);
    }

    internal static async Task ExtractTarAsync(Stream archive, string destination, CancellationToken ct)
    {
        Directory.CreateDirectory(destination);
        await using var reader = new TarReader(archive, true);
        var seen = new HashSet<string>(StringComparer.Ordinal);
        long total = 0;
        while (await reader.GetNextEntryAsync(false, ct) is { } entry)
        {
            // Entries may be stored with a leading "./", and this prefix is removed before the
            // name is looked up in Files.
            var name = entry.Name.StartsWith("./", StringComparison.Ordinal) ? entry.Name[2..] : entry.Name;
            if (!Files.TryGetValue(name, out var relative)) continue;
            // The running total is only added after the earlier checks pass; across all mapped
            // entries it is capped at 150 MiB.
            if (entry.EntryType is not (TarEntryType.RegularFile or TarEntryType.V7RegularFile) ||
                !seen.Add(relative) || entry.Length <= 0 || entry.Length > 100 * 1024 * 1024 ||
                (total += entry.Length) > 150 * 1024 * 1024)
                throw new InvalidDataException("Unsafe MEGAcmd release entry.");
            var target = Path.Combine(destination, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            // CreateNew fails on an existing file, so the destination must start without these
            // files.
            await using (var output = new FileStream(target, FileMode.CreateNew))
                await entry.DataStream!.CopyToAsync(output, ct);
            if (!OperatingSystem.IsWindows())
                File.SetUnixFileMode(target, UnixFileMode.UserRead | UnixFileMode.UserWrite |
                    (relative is "mega-exec" or ServerFileName ? UnixFileMode.UserExecute : 0));
        }
        // Every mapped file must have appeared exactly once, which is all eight for the current
        // map.
        if (seen.Count != Files.Count) throw new InvalidDataException("MEGAcmd release is incomplete.");
    }

    internal static async Task<bool> VerifyInstallationAsync(string directory, Asset asset, CancellationToken ct)
    {
        var receiptPath = Path.Combine(directory, ReceiptName);
        // A missing or oversized receipt means not installed, not an error; a malformed one throws
        // instead.
        if (!File.Exists(receiptPath) || new FileInfo(receiptPath).Length > 16 * 1024) return false;
        var receipt = Newtonsoft.Json.JsonConvert.DeserializeObject<Receipt>(await File.ReadAllTextAsync(receiptPath, ct));
        if (receipt?.Version != Version || receipt.Architecture != asset.Architecture ||
            receipt.PackageSha256 != asset.Sha256 || receipt.Files?.Count != Files.Count) return false;
        foreach (var relative in Files.Values)
        {
            var path = Path.Combine(directory, relative);
            // A symbolic link or an oversized file fails verification even if the hash would
            // match.
            if (!receipt.Files.TryGetValue(relative, out var expected) || !File.Exists(path) ||
                new FileInfo(path).LinkTarget != null || new FileInfo(path).Length > 100 * 1024 * 1024) return false;
            await using var stream = File.OpenRead(path);
            if (!Convert.ToHexString(await SHA256.HashDataAsync(stream, ct)).Equals(expected, StringComparison.Ordinal))
                return false;
        }
        return true;
    }
}
