/*
 * Builds and checks proofs of what happened to each input artifact file in an output artifact:
 * "preserved" (same length and SHA-256), "replaced" or "unknown". Create trusts a FileLineage, a
 * map from input paths to output paths, only when the manifests it records match the real input
 * and output manifests. Compose chains two lineages so that multi-step workflows can be proved end
 * to end. ValidFor re-checks a stored proof against the current records, so the proof stops
 * holding once either artifact's fingerprint or files change.
 */
namespace Galtevel.Modules.Workflow.Artifacts;

public sealed record FileLineage(
    IReadOnlyList<FileLineageEntry> Entries, ArtifactManifest? InputManifest = null, ArtifactManifest? OutputManifest = null);

public sealed record FileDispositionEntry(
    ArtifactManifestEntry Source,
    string Disposition,
    IReadOnlyList<ArtifactManifestEntry> Outputs);

public sealed record FileDispositionProof(
    int Version,
    string InputArtifactId,
    string InputFingerprint,
    string OutputFingerprint,
    IReadOnlyList<FileDispositionEntry> Entries);

public static class FileDispositionProofs
{
    public const int Version = 1;

    /// <summary>
    /// Content identity is length plus SHA-256 hex compared case-insensitively. The path is
    /// ignored, so a moved file still counts as the same content.
    /// </summary>
    public static bool SameContent(ArtifactManifestEntry a, ArtifactManifestEntry b) =>
        a.Length == b.Length && string.Equals(a.Sha256, b.Sha256, StringComparison.OrdinalIgnoreCase);

    public static bool SameEntry(ArtifactManifestEntry a, ArtifactManifestEntry b) =>
        a.RelativePath == b.RelativePath && SameContent(a, b);

    /// <summary>
    /// Both manifests must be present and well formed, with the same fingerprint and the same
    /// directory set in any order. Every entry must pair by exact path with equal content, and
    /// equal counts plus distinct paths make that pairing one-to-one.
    /// </summary>
    public static bool SameManifest(ArtifactManifest? a, ArtifactManifest? b)
    {
        if (a?.Entries == null || b?.Entries == null || a.Fingerprint != b.Fingerprint || a.Entries.Count != b.Entries.Count ||
            !ValidEntries(a.Entries) || !ValidEntries(b.Entries) ||
            !(a.Directories ?? []).OrderBy(p => p, StringComparer.Ordinal).SequenceEqual((b.Directories ?? []).OrderBy(p => p, StringComparer.Ordinal)))
            return false;
        var entries = b.Entries.ToDictionary(e => e.RelativePath, StringComparer.Ordinal);
        return a.Entries.All(e => entries.TryGetValue(e.RelativePath, out var c) && SameEntry(e, c));
    }

    public static FileDispositionProof? Create(ArtifactRecord input, ArtifactManifest output, FileLineage? lineage)
    {
        // A lineage recorded for other manifests, or one failing ValidLineage, gives way to an
        // empty map. Every file then falls to "unknown" instead of trusting stale paths.
        var mapping = lineage != null && SameManifest(input.Manifest, lineage.InputManifest) && SameManifest(output, lineage.OutputManifest) &&
            ValidLineage(lineage)
            ? lineage.Entries.ToDictionary(e => Normalize(e.InputRelativePath), StringComparer.Ordinal)
            : new Dictionary<string, FileLineageEntry>();
        var outputs = output.Entries.ToDictionary(e => e.RelativePath, StringComparer.Ordinal);
        var entries = new List<FileDispositionEntry>();
        foreach (var source in input.Manifest!.Entries)
        {
            var disposition = "unknown";
            IReadOnlyList<ArtifactManifestEntry> resolved = [];
            // A mapping counts only if every listed output path exists in the output manifest. A
            // single missing path leaves the file "unknown" with no outputs.
            if (mapping.TryGetValue(source.RelativePath, out var target) && target.OutputRelativePaths.Count > 0 &&
                target.OutputRelativePaths.All(p => outputs.ContainsKey(Normalize(p))))
            {
                resolved = target.OutputRelativePaths.Select(p => outputs[Normalize(p)]).ToArray();
                // "preserved" needs every output to match the source content. Otherwise the
                // Replaced flag decides, and a changed file without that flag stays "unknown"
                // while still listing its outputs.
                if (resolved.All(d => SameContent(source, d))) disposition = "preserved";
                else if (target.Replaced) disposition = "replaced";
            }
            entries.Add(new(source, disposition, resolved));
        }
        return new(Version, input.Id, input.Fingerprint, output.Fingerprint, entries);
    }

    /// <summary>
    /// Maps each input path to itself with Replaced false. A file is therefore "preserved" only if
    /// the same path holds the same content in the output, and "unknown" otherwise.
    /// </summary>
    public static FileDispositionProof? Preserve(ArtifactRecord input, ArtifactManifest output) =>
        Create(input, output, new(input.Manifest!.Entries.Select(e => new FileLineageEntry(e.RelativePath, [e.RelativePath], false)).ToArray(),
            input.Manifest, output));

    public static bool ValidFor(FileDispositionProof? proof, ArtifactRecord input, ArtifactRecord output)
    {
        // Header checks come first: the version, input id and both fingerprints must match the
        // records, and each record's fingerprint must equal its manifest's. The proof must also
        // list each input file once, with a known disposition.
        if (proof == null || proof.Version != Version || proof.InputArtifactId != input.Id ||
            proof.InputFingerprint != input.Fingerprint || proof.OutputFingerprint != output.Fingerprint ||
            input.Fingerprint != input.Manifest.Fingerprint || output.Fingerprint != output.Manifest!.Fingerprint ||
            proof.Entries == null || proof.Entries.Count != input.Manifest.Entries.Count ||
            !ValidEntries(input.Manifest.Entries) || !ValidEntries(output.Manifest.Entries) ||
            proof.Entries.Any(e => e?.Source == null || e.Outputs == null || e.Disposition is not ("preserved" or "replaced" or "unknown")) ||
            proof.Entries.Select(e => e.Source.RelativePath).Distinct(StringComparer.Ordinal).Count() != proof.Entries.Count)
            return false;
        var inputs = input.Manifest.Entries.ToDictionary(e => e.RelativePath, StringComparer.Ordinal);
        var outputs = output.Manifest.Entries.ToDictionary(e => e.RelativePath, StringComparer.Ordinal);
        // Each source must match the input manifest by path and content, and each output must
        // match the output manifest. Outputs must be distinct, only "unknown" may have none, and
        // "preserved" outputs must share the source content.
        return proof.Entries.All(e => inputs.TryGetValue(e.Source.RelativePath, out var original) && SameEntry(original, e.Source) &&
            e.Outputs.All(d => d != null && outputs.TryGetValue(d.RelativePath, out var current) && SameEntry(d, current)) &&
            e.Outputs.Select(d => d.RelativePath).Distinct(StringComparer.Ordinal).Count() == e.Outputs.Count &&
            (e.Disposition == "unknown" || e.Outputs.Count > 0) && (e.Disposition != "preserved" || e.Outputs.All(d => SameContent(e.Source, d))));
    }

    public static FileLineage? Compose(FileLineage? first, FileLineage? second)
    {
        if (first == null || second == null || !SameManifest(first.OutputManifest, second.InputManifest) ||
            !ValidLineage(first) || !ValidLineage(second)) return null;
        var next = second.Entries.ToDictionary(e => Normalize(e.InputRelativePath), StringComparer.Ordinal);
        var entries = new List<FileLineageEntry>();
        foreach (var current in first.Entries)
        {
            // If any intermediate path has no onward mapping, the input maps to nothing rather
            // than to a partial set.
            if (current.OutputRelativePaths.Count == 0 || current.OutputRelativePaths.Any(p =>
                !next.TryGetValue(Normalize(p), out var e) || e.OutputRelativePaths.Count == 0))
                entries.Add(new(current.InputRelativePath, [], false));
            else
            {
                // Example: first maps a to [b, c], and second maps b to [d] and c to [d, e]. The
                // result maps a to [d, e], replaced if either step was.
                var composed = current.OutputRelativePaths.Select(p => next[Normalize(p)]).ToArray();
                entries.Add(new(current.InputRelativePath,
                    composed.SelectMany(e => e.OutputRelativePaths).Select(Normalize).Distinct(StringComparer.Ordinal).ToArray(),
                    current.Replaced || composed.Any(e => e.Replaced)));
            }
        }
        return new([.. entries], first.InputManifest, second.OutputManifest);
    }

    /// <summary>
    /// Paths are normalized before checking, so lineages may use backslashes. Inputs, and each
    /// entry's outputs, must stay distinct after normalizing.
    /// </summary>
    private static bool ValidLineage(FileLineage value) => value.Entries != null && value.Entries.All(e => e != null &&
        Safe(Normalize(e.InputRelativePath)) && e.OutputRelativePaths != null && e.OutputRelativePaths.All(p => Safe(Normalize(p))) &&
        e.OutputRelativePaths.Select(Normalize).Distinct(StringComparer.Ordinal).Count() == e.OutputRelativePaths.Count) &&
        value.Entries.Select(e => Normalize(e.InputRelativePath)).Distinct(StringComparer.Ordinal).Count() == value.Entries.Count;

    /// <summary>
    /// Manifest paths are not normalized, so a backslash fails here. A digest must be exactly 64
    /// hex characters.
    /// </summary>
    private static bool ValidEntries(IReadOnlyList<ArtifactManifestEntry> entries) => entries.All(e =>
        e != null && Safe(e.RelativePath) && e.Length >= 0 && e.Sha256?.Length == 64 && e.Sha256.All(Uri.IsHexDigit)) &&
        entries.Select(e => e.RelativePath).Distinct(StringComparer.Ordinal).Count() == entries.Count;

    /// <summary>
    /// Null becomes empty, which Safe then rejects.
    /// </summary>
    private static string Normalize(string path) => path?.Replace('\\', '/') ?? "";

    /// <summary>
    /// "/a", "a//b" and "a/" each yield an empty segment and are refused, as are "." or ".."
    /// segments, colons and NUL.
    /// </summary>
    private static bool Safe(string path) => !string.IsNullOrWhiteSpace(path) && !path.Contains('\\') && !path.Contains(':') &&
        !path.Contains('\0') && path.Split('/').All(p => p is not ("" or "." or ".."));
}
