/*
 * Describes how an archive should be opened and turns that description into one type switch string
 * through TypeArgument. Static factories and the two With helpers build each instance, and the
 * helpers add a code page with a record copy. The archive type, the optional prefix offset, the
 * standalone ZIP alias pair, the ZIP structure and the parser mode each decide which branch
 * TypeArgument takes. InspectionPath uses the alias pair to redirect an alias path to its
 * registered source.
 */
using System.Globalization;
using Galtevel.Abstractions.Models.Domain.Constants;
using Galtevel.RenviRix.Business.Components.Artifacts;

namespace Galtevel.RenviRix.Business.Components.Compression;

public sealed record ArchiveOpenOptions
{
    /// <summary>
    /// The type "*" with no offset makes TypeArgument return "-t*:s32m:r", and BoundedPrefixFor
    /// falls back to this shared instance.
    /// </summary>
    public static ArchiveOpenOptions BoundedPrefix { get; } = new("*");
    public static ArchiveOpenOptions VerifiedSevenZipVolumes { get; } = new("7z.split");
    private readonly string? _archiveType;
    private string? StandaloneZipAlias { get; init; }
    private string? StandaloneZipSource { get; init; }

    /// <summary>
    /// Both paths are stored in full form, so InspectionPath can compare them with later normalised
    /// paths.
    /// </summary>
    public static ArchiveOpenOptions ForStandaloneZipAlias(string alias, string source) => new("zip")
    {
        StandaloneZipAlias = Path.GetFullPath(alias),
        StandaloneZipSource = Path.GetFullPath(source)
    };

    /// <summary>
    /// The path is returned unchanged unless an alias was registered; otherwise the path must
    /// resolve to the alias and the alias's link target must equal the stored source exactly, or
    /// the call throws before the source is checked by RejectLinks.
    /// </summary>
    internal string InspectionPath(string path)
    {
        if (StandaloneZipAlias is null) return path;
        if (Path.GetFullPath(path) != StandaloneZipAlias ||
            new FileInfo(path).LinkTarget != StandaloneZipSource)
            throw new InvalidDataException("The private ZIP input no longer matches its registered source.");
        ArtifactManifestFiles.RejectLinks(StandaloneZipSource);
        return StandaloneZipSource;
    }

    internal long? ExpectedPrefixOffset { get; }
    /// <summary>
    /// Only the ZIP and RAR5 prefix factories set an offset, so every other instance reports null
    /// here.
    /// </summary>
    internal string? ExpectedPrefixType => ExpectedPrefixOffset is null ? null : _archiveType;
    private ArchiveOpenOptions(string? archiveType) => _archiveType = archiveType;
    private ArchiveOpenOptions(string archiveType, long prefix)
    {
        _archiveType = archiveType;
        ExpectedPrefixOffset = prefix;
    }

    internal static ArchiveOpenOptions VerifiedZipPrefix(long prefix)
    {
        // The accepted range is 1 up to but not including 512 MiB.
        if (prefix <= 0 || prefix >= 512L * 1024 * 1024)
            throw new ArgumentOutOfRangeException(nameof(prefix));
        return new("zip", prefix);
    }

    internal static ArchiveOpenOptions VerifiedRar5Prefix(long prefix)
    {
        // The accepted range is 1 through 1 MiB, with the upper bound included.
        if (prefix <= 0 || prefix > 1024L * 1024)
            throw new ArgumentOutOfRangeException(nameof(prefix));
        return new("rar5", prefix);
    }

    /// <summary>
    /// With no type, no offset and no mode, TypeArgument returns null, but
    /// UsesZipCompatibilityReader is true.
    /// </summary>
    internal static ArchiveOpenOptions VerifiedZipStructure(ZipStructureDescriptor structure) =>
        new((string?)null) { ZipStructure = structure };

    internal ZipStructureDescriptor? ZipStructure { get; private init; }

    internal bool UsesZipCompatibilityReader =>
        ZipPasswordCodePage is not null || ZipStructure is not null;

    /// <summary>
    /// A RAR5 prefix leaves this null, while ExpectedPrefixType still reports it.
    /// </summary>
    internal long? ExpectedZipOffset => _archiveType == "zip" ? ExpectedPrefixOffset : null;
    internal bool OpensSevenZipVolumes => _archiveType == "7z.split";

    public ZipFileNameCodePage? ZipFileNameCodePage { get; private init; }
    public ZipPasswordCodePage? ZipPasswordCodePage { get; private init; }
    public ArchiveOpenMode? Mode { get; private init; }
    public string? MemberSelector { get; private init; }

    /// <summary>
    /// A null selector is allowed. Interpreted mode makes TypeArgument return "-t#" before any
    /// other branch, and it makes both With helpers throw.
    /// </summary>
    public static ArchiveOpenOptions Parser(string? memberSelector = null)
    {
        if (memberSelector is not null && !ParserArchiveCatalog.SafeMemberName(memberSelector))
            throw new ArgumentException("Choose one exact parser member name.", nameof(memberSelector));
        return new((string?)null)
        {
            Mode = ArchiveOpenMode.Interpreted,
            MemberSelector = memberSelector
        };
    }

    public static ArchiveOpenOptions? WithZipFileNameCodePage(
        ArchiveOpenOptions? opening,
        ZipFileNameCodePage? codePage)
    {
        // With a null code page the input passes through unchanged, even when it is null.
        if (codePage is null) return opening;
        // This rejects numeric values cast to the enum that have no defined member.
        if (!Enum.IsDefined(codePage.Value)) throw new ArgumentOutOfRangeException(nameof(codePage));
        if (opening?.Mode is not null)
            throw new ArgumentException("Parser mode and ZIP filename decoding belong in separate extraction steps.");
        // The with copy keeps every other setting, including the private alias and prefix values.
        return (opening ?? new ArchiveOpenOptions((string?)null)) with { ZipFileNameCodePage = codePage };
    }

    public static ArchiveOpenOptions? WithZipPasswordCodePage(
        ArchiveOpenOptions? opening,
        ZipPasswordCodePage? codePage)
    {
        if (codePage is null) return opening;
        if (!Enum.IsDefined(codePage.Value)) throw new ArgumentOutOfRangeException(nameof(codePage));
        if (opening?.Mode is not null)
            throw new ArgumentException("Parser mode and ZIP password encoding belong in separate extraction steps.");
        return (opening ?? new ArchiveOpenOptions((string?)null)) with { ZipPasswordCodePage = codePage };
    }

    /// <summary>
    /// Matching ignores case, so "a.ZIP" gives a zip-typed instance whose TypeArgument is
    /// "-tzip:s32m:r"; any other extension, or none, gives the shared BoundedPrefix.
    /// </summary>
    public static ArchiveOpenOptions BoundedPrefixFor(string path) =>
        Path.GetExtension(path).ToLowerInvariant() switch
        {
            ".zip" => new("zip"),
            ".rar" => new("rar"),
            ".7z" => new("7z"),
            _ => BoundedPrefix
        };

    /// <summary>
    /// Branches are tried in order: mode, split volumes, alias, offset, then type. An offset is
    /// written one higher in invariant digits, so VerifiedZipPrefix(100) gives "-tzip:s101b", and
    /// an instance with no type gives null.
    /// </summary>
    internal string? TypeArgument =>
        Mode == ArchiveOpenMode.Interpreted ? "-t#" :
        OpensSevenZipVolumes ? "-t7z.split" :
        StandaloneZipAlias is not null ? "-tzip" :
        ExpectedPrefixOffset is { } offset
            ? "-t" + _archiveType + ":s" + (offset + 1)
                .ToString(CultureInfo.InvariantCulture) + "b"
            : _archiveType is null ? null : "-t" + _archiveType + ":s32m:r";
}

public sealed record ArchiveFormatProbeResult(string Extension, ArchiveOpenOptions? OpenOptions = null);
