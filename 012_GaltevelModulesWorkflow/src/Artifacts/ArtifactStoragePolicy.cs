/*
 * Builds and checks the folder names used for downloaded and processed artifacts. Resolve merges a
 * base policy with an optional override, using the parent's value wherever the override is null,
 * and then validates the result. The render methods validate the policy again and check the
 * operation id. They clean free-text values with SafeName, fill them into the slash-separated
 * template, and switch slashes to the platform separator. Validation rejects any template whose
 * folder names could come out empty, reserved, longer than 240 UTF-8 bytes, or containing
 * characters Windows forbids.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace Galtevel.Modules.Workflow.Artifacts;

/// <summary>
/// An empty ProcessingWorkspaceDirectory passes validation, but a non-empty one must be a fully
/// qualified path.
/// </summary>
public sealed record ArtifactStoragePolicy
{
    public int Version { get; init; } = 1;
    public string DownloadDirectoryTemplate { get; init; } = "{Title} [D{OperationId}]";
    public string ProcessingDirectoryTemplate { get; init; } = "{Title}/operation-{OperationId}/attempt-{Attempt}";
    public string ProcessingWorkspaceDirectory { get; init; } = "";
    public bool CleanupIntermediates { get; init; } = true;
    public string Materialization { get; init; } = "auto";
    public string SourceCleanup { get; init; } = "keep";
}

/// <summary>
/// Each null member means the value is inherited from the parent policy in Resolve.
/// </summary>
public sealed record ArtifactStoragePolicyOverride
{
    public string? DownloadDirectoryTemplate { get; init; }
    public string? ProcessingDirectoryTemplate { get; init; }
    public string? ProcessingWorkspaceDirectory { get; init; }
    public bool? CleanupIntermediates { get; init; }
    public string? Materialization { get; init; }
    public string? SourceCleanup { get; init; }
}

public static class ArtifactStoragePolicies
{
    public static ArtifactStoragePolicy Resolve(ArtifactStoragePolicy parent, ArtifactStoragePolicyOverride? value)
    {
        // Version cannot be overridden. A null override returns the parent itself, which is still
        // validated.
        var result = value is null ? parent : parent with
        {
            DownloadDirectoryTemplate = value.DownloadDirectoryTemplate ?? parent.DownloadDirectoryTemplate,
            ProcessingDirectoryTemplate = value.ProcessingDirectoryTemplate ?? parent.ProcessingDirectoryTemplate,
            ProcessingWorkspaceDirectory = value.ProcessingWorkspaceDirectory ?? parent.ProcessingWorkspaceDirectory,
            CleanupIntermediates = value.CleanupIntermediates ?? parent.CleanupIntermediates,
            Materialization = value.Materialization ?? parent.Materialization,
            SourceCleanup = value.SourceCleanup ?? parent.SourceCleanup,
        };
        Validate(result);
        return result;
    }

    public static void Validate(ArtifactStoragePolicy value)
    {
        // The Materialization and SourceCleanup values are matched exactly and case-sensitively
        // against their allowed words.
        if (value.Version != 1 || value.Materialization is not ("auto" or "copy") || value.SourceCleanup is not ("keep" or "quarantine" or "delete") || value.ProcessingWorkspaceDirectory == null || value.ProcessingWorkspaceDirectory.Length > 4096 || value.ProcessingWorkspaceDirectory.Any(char.IsControl) || (value.ProcessingWorkspaceDirectory.Length > 0 && !Path.IsPathFullyQualified(value.ProcessingWorkspaceDirectory))) throw new ArgumentException("STORAGE_POLICY_INVALID");
        ValidateTemplate(value.DownloadDirectoryTemplate, ["Title", "OperationId", "Provider"], ["OperationId"]);
        ValidateTemplate(value.ProcessingDirectoryTemplate, ["Title", "OperationId", "Kind", "Attempt"], ["OperationId", "Attempt"]);
    }

    private static void ValidateTemplate(string template, string[] allowed, string[] required)
    {
        // These checks apply to the raw template: no backslash, and at most five segments, so at
        // most four slashes.
        if (string.IsNullOrWhiteSpace(template) || template.Length > 240 || template.Contains('\\') || template.Any(char.IsControl) || template.Split('/').Length > 5 || required.Any(name => !template.Contains("{" + name + "}", StringComparison.Ordinal))) throw new ArgumentException("STORAGE_TEMPLATE_INVALID");
        // Each variable is replaced with its worst-case length: 64 for OperationId, 10 for Attempt
        // (the digits of int.MaxValue), and 81 for anything else, which is SafeName's 80-byte cap
        // plus a possible "_" prefix. For example, "{Title} [D{OperationId}]" gives 81+3+64+1 =
        // 149 bytes, which is under 240.
        var longestRenderedSegment = Regex.Replace(template, @"\{([^{}]+)\}", m => new string('x', m.Groups[1].Value == "OperationId" ? 64 : m.Groups[1].Value == "Attempt" ? 10 : 81)).Split('/');
        if (longestRenderedSegment.Any(s => Encoding.UTF8.GetByteCount(s) > 240)) throw new ArgumentException("STORAGE_FOLDER_NAME_INVALID");
        // Unknown variable names throw here. Known ones are replaced with a fixed word so that
        // only the template's own structure is checked next.
        var probe = Regex.Replace(template, @"\{([^{}]+)\}", m => allowed.Contains(m.Groups[1].Value, StringComparer.Ordinal) ? "value" : throw new ArgumentException("STORAGE_TEMPLATE_VARIABLE_INVALID"));
        // Any brace left over comes from unmatched or nested braces.
        if (probe.Contains('{') || probe.Contains('}') || probe.Split('/').Any(s => s is "" or "." or ".." || s.EndsWith('.') || s.EndsWith(' ') || s.IndexOfAny(['<', '>', ':', '"', '|', '?', '*']) >= 0 || Reserved(s))) throw new ArgumentException("STORAGE_TEMPLATE_INVALID");
    }

    public static string RenderDownload(ArtifactStoragePolicy policy, string title, string operationId, string provider)
    {
        // The policy is checked again because a record can be built directly without going through
        // Resolve.
        Validate(policy); ValidateIdentity(operationId);
        return Render(policy.DownloadDirectoryTemplate, new() { ["Title"] = SafeName(title), ["OperationId"] = operationId, ["Provider"] = SafeName(provider) });
    }

    public static string RenderProcessing(ArtifactStoragePolicy policy, string title, string operationId, string kind, int attempt)
    {
        Validate(policy); ValidateIdentity(operationId);
        if (attempt < 1 || string.IsNullOrWhiteSpace(kind)) throw new ArgumentException("STORAGE_IDENTITY_INVALID");
        return Render(policy.ProcessingDirectoryTemplate, new() { ["Title"] = SafeName(title), ["OperationId"] = operationId, ["Kind"] = SafeName(kind), ["Attempt"] = attempt.ToString(System.Globalization.CultureInfo.InvariantCulture) });
    }

    /// <summary>
    /// Requires exactly 64 hex digits, in either case.
    /// </summary>
    private static void ValidateIdentity(string value) { if (value.Length != 64 || value.Any(c => !Uri.IsHexDigit(c))) throw new ArgumentException("STORAGE_IDENTITY_INVALID"); }
    private static string Render(string template, Dictionary<string, string> values)
    {
        // The indexer finds every name, because validation allows only the variables each render
        // method supplies.
        var value = Regex.Replace(template, @"\{([^{}]+)\}", m => values[m.Groups[1].Value]);
        // The segments are checked again with the real values, because these can differ from the
        // probe's placeholder word.
        if (value.Split('/').Any(s => s is "" or "." or ".." || Reserved(s) || Encoding.UTF8.GetByteCount(s) > 240)) throw new ArgumentException("STORAGE_FOLDER_NAME_INVALID");
        return value.Replace('/', Path.DirectorySeparatorChar);
    }

    public static string SafeName(string value)
    {
        var result = new StringBuilder(); var bytes = 0;
        // A null value becomes "Untitled". FormC normalization makes composed characters count
        // once, and walking runes keeps surrogate pairs together.
        foreach (var rune in (value ?? "Untitled").Normalize(NormalizationForm.FormC).EnumerateRunes())
        {
            var item = Rune.IsControl(rune) || "<>:\"/\\|?*".Contains(rune.ToString(), StringComparison.Ordinal) ? "_" : rune.ToString();
            var count = Encoding.UTF8.GetByteCount(item);
            // Stops at the first rune that would pass 80 bytes, so no character is ever split. For
            // example, with 27 three-byte characters the 27th would make 81, so 26 are kept (78
            // bytes).
            if (bytes + count > 80) break;
            result.Append(item); bytes += count;
        }
        // Trimming can empty the name, for instance one made only of spaces and dots, so the next
        // check falls back to "Untitled".
        var safe = result.ToString().Trim().TrimEnd('.', ' ');
        if (safe is "" or "." or "..") safe = "Untitled";
        // The "_" prefix can make the result 81 bytes, which is the worst case assumed in
        // ValidateTemplate.
        return Reserved(safe) ? "_" + safe : safe;
    }

    /// <summary>
    /// Only the text before the first dot is tested, so "nul.txt" and "Com1.tar.gz" both count as
    /// reserved.
    /// </summary>
    private static bool Reserved(string segment) => Regex.IsMatch(segment.Split('.')[0], "^(CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
}

/// <summary>
/// A plain data record with no behaviour defined here.
/// </summary>
public sealed record FileCompositionProof(int Version, string InputFingerprint, IReadOnlyList<FileDispositionProof> Parents, string ProvenanceJson);

public sealed record FileLineageEntry(
    string InputRelativePath,
    IReadOnlyList<string> OutputRelativePaths,
    bool Replaced = false);
