/*
 * Turns an archive tool's text listing into a checked catalog of embedded members for a source of
 * known length. Parse splits the listing at a divider line and reads key = value lines in blocks
 * separated by blank lines. The local Complete function turns each block into a member, sharing
 * the running end offset and the set of seen names. Any rule broken throws
 * ArchiveFormatProbeIncompleteException rather than returning a partial catalog.
 */
using System.Text;

namespace Galtevel.RenviRix.Business.Components.Compression;

sealed record ParserArchiveMember(string Name, long Offset, long Size, string Type);

sealed record ParserArchiveCatalog(
    long Length,
    DateTime Modified,
    IReadOnlyList<ParserArchiveMember> Members)
{
    /// <summary>
    /// Member types, compared without case; Parse requires at least one member to have one of them.
    /// </summary>
    private static readonly HashSet<string> Archives = new(StringComparer.OrdinalIgnoreCase)
    {
        "zip", "7z", "rar", "rar5", "tar", "gzip", "bzip2", "xz"
    };

    /// <summary>
    /// Rejects names Windows cannot use as file names. For example, "nul.txt" and "COM1.log" fail
    /// because the text before their first dot is NUL, or COM followed by a digit.
    /// </summary>
    internal static bool SafeMemberName(string? value) =>
        !string.IsNullOrWhiteSpace(value) && value.Length <= 255 && value != "." && value != ".." &&
        !value.Any(c => char.IsControl(c) || "<>:\"/\\|?*".Contains(c)) &&
        !value.EndsWith('.') && !value.EndsWith(' ') &&
        value.Split('.')[0].ToUpperInvariant() is not ("CON" or "PRN" or "AUX" or "NUL") &&
        !(value.Split('.')[0].Length == 4 && (value.StartsWith("COM", StringComparison.OrdinalIgnoreCase) ||
          value.StartsWith("LPT", StringComparison.OrdinalIgnoreCase)) && value[3] is >= '0' and <= '9');

    /// <summary>
    /// 16 shifted left by 30 bits is 16 GiB, the largest source length Parse accepts.
    /// </summary>
    internal const long MaximumSourceBytes = 16L << 30;
    internal const int MaximumMembers = 256;
    internal const int MaximumOutputBytes = 256 * 1024;

    internal IReadOnlyList<ParserArchiveMember> Selected(string? name)
    {
        if (name is null) return Members;
        // The match is ordinal, so a name that differs only in case finds nothing and throws.
        var selected = Members.Where(m => m.Name == name).ToArray();
        if (selected.Length != 1)
            throw new ArchiveFormatProbeIncompleteException(
                "The exact embedded member was not found. Review the parser listing before continuing.",
                "ArchiveProbeIncomplete");
        return selected;
    }

    internal static ParserArchiveCatalog Parse(string output, long length, DateTime modified)
    {
        if (length <= 0 || length > MaximumSourceBytes)
            throw new ArchiveFormatProbeIncompleteException(
                "Parser mode input exceeds its supported size limit.",
                "ArchiveDetectionBudgetExceeded");
        var lines = output.Split('\n').Select(s => s.TrimEnd('\r')).ToArray();
        var divider = Array.IndexOf(lines, "----------");
        // Both the divider and the exact line "Type = #" above it are required; member blocks are
        // read only below the divider.
        if (divider < 0 || !lines.Take(divider).Contains("Type = #", StringComparer.Ordinal))
            throw new ArchiveFormatProbeIncompleteException(
                "The archive tool did not return an embedded-container catalog.",
                "ArchiveProbeIncomplete");

        var members = new List<ParserArchiveMember>();
        Dictionary<string, string> fields = new(StringComparer.Ordinal);
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        long end = 0;

        // Runs on each blank line and once after the loop; an empty block returns early, so
        // repeated blank lines are harmless.
        void Complete()
        {
            if (fields.Count == 0) return;
            // Members must tile the source from offset zero: for length 100, sizes 40 and 60 need
            // offsets 0 and 40. Comparing size with length minus offset avoids overflowing offset
            // plus size.
            if (members.Count >= MaximumMembers ||
                !fields.TryGetValue("Path", out var name) || !SafeMemberName(name) ||
                !names.Add(name.Normalize(NormalizationForm.FormC)) ||
                !fields.TryGetValue("Offset", out var offsetText) ||
                !long.TryParse(offsetText, System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture, out var offset) ||
                !fields.TryGetValue("Size", out var sizeText) ||
                !long.TryParse(sizeText, System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture, out var size) ||
                size <= 0 || offset != end || offset > length || size > length - offset)
                throw new ArchiveFormatProbeIncompleteException(
                    "The parser returned unsafe, overlapping, incomplete or excessive segments. No content was discarded.",
                    "ArchiveProbeIncomplete");
            var sequence = (members.Count + 1).ToString(System.Globalization.CultureInfo.InvariantCulture);
            // The Nth member must be named N or start with N and a dot, such as "2.zip" for the
            // second.
            if (name != sequence && !name.StartsWith(sequence + ".", StringComparison.Ordinal))
                throw new ArchiveFormatProbeIncompleteException(
                    "The parser member numbering is inconsistent.",
                    "ArchiveProbeIncomplete");
            members.Add(new(name, offset, size, fields.GetValueOrDefault("Type", "")));
            end += size;
            fields.Clear();
        }

        foreach (var line in lines.Skip(divider + 1))
        {
            if (line.Length == 0) { Complete(); continue; }
            var separator = line.IndexOf(" = ", StringComparison.Ordinal);
            // A line without " = ", with an empty key, or repeating a key within its block throws.
            if (separator <= 0 ||
                !fields.TryAdd(line[..separator], line[(separator + 3)..]))
                throw new ArchiveFormatProbeIncompleteException(
                    "The parser catalog contains ambiguous metadata.",
                    "ArchiveProbeIncomplete");
        }
        Complete();
        if (end != length || !members.Any(m => Archives.Contains(m.Type)))
            throw new ArchiveFormatProbeIncompleteException(
                "No complete supported embedded-archive layout was confirmed. Revise the extraction step.",
                "ArchiveProbeIncomplete");
        return new(length, modified, members);
    }
}
