/*
 * Defines the file-processing plan that a workflow artifact carries: a requirement, ordered steps
 * and evidence strings, with each step naming an operation and the optional settings it needs.
 * Step properties carry both System.Text.Json and Newtonsoft attributes so that either serializer
 * omits the null options. The extension normalizer builds a one-step plan to reuse the plan
 * validator. The layout helper fills a default extraction layout into archive steps.
 */
using System.Text.Json.Serialization;
using Newtonsoft.Json;
using Galtevel.Abstractions.Models.Domain.Constants;
using JsonIgnoreAttribute = System.Text.Json.Serialization.JsonIgnoreAttribute;

namespace Galtevel.Modules.Workflow.Artifacts;

public static class FileProcessingExtensionNormalizer
{
    public static string Normalize(string extension)
    {
        // Null or any whitespace anywhere, for example "7 z", is rejected before normalizing.
        if (extension is null || extension.Any(char.IsWhiteSpace))
        {
            throw new InvalidOperationException("A rename-extension step needs a valid extension, such as .7z.");
        }

        // A missing dot is added, so "7z" and ".7z" both become ".7z".
        var normalized = extension.StartsWith('.') ? extension : "." + extension;
        // The plan exists only to send the normalized extension through
        // FileProcessingPlanValidator.Validate. It is then discarded, and only the string is
        // returned.
        var plan = new FileProcessingPlan
        {
            Requirement = "required",
            Steps = [new FileProcessingStep { Id = "extension", Op = "renameExtension", Extension = normalized }],
        };
        FileProcessingPlanValidator.Validate(plan);
        return normalized;
    }

}

public record FileProcessingPlan
{
    public string Requirement { get; init; } = "unknown";
    public List<FileProcessingStep> Steps { get; init; } = [];
    public List<string> Evidence { get; init; } = [];
}

public record FileProcessingStep
{
    /// <summary>
    /// Each serializer needs its own attribute to skip the value when it is null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull), JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public ArtifactStoragePolicyOverride? StoragePolicy { get; init; }

    public string Id { get; init; } = "";
    public string Op { get; init; } = "";
    public string Input { get; init; } = "download";
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull), JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public List<string>? Inputs { get; init; }
    /// <summary>
    /// Inputs, when set, replaces Input entirely; otherwise the single Input is used, which is
    /// "download" unless assigned.
    /// </summary>
    public IReadOnlyList<string> GetInputReferences() => Inputs ?? [Input];
    public string? Selector { get; init; }
    public string? Extension { get; init; }
    public string? Password { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull), JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public ArchiveOpenMode? ArchiveOpenMode { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull), JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public string? ArchiveMemberSelector { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull), JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public ZipFileNameCodePage? ZipFileNameCodePage { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull), JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public ZipPasswordCodePage? ZipPasswordCodePage { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull), JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public string? ExtractionLayout { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? TargetName { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? TargetDirectory { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull), JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public string? SourceDirectory { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull), JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public string? FindText { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull), JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public string? ReplaceText { get; init; }
}

public static class FileExtractionLayouts
{
    public const string CurrentDirectory = "currentDirectory";
    public const string ArchiveDirectory = "archiveDirectory";
    /// <summary>
    /// Null is accepted and means no layout is chosen.
    /// </summary>
    public static bool Valid(string? value) => value is null or CurrentDirectory or ArchiveDirectory;

    /// <summary>
    /// A null fallback returns the same plan instance. Otherwise a copy is returned whose
    /// extractArchive steps without a layout get the fallback. Steps that already have a layout,
    /// and all other operations, are kept as they are. The input plan and its list are not
    /// modified.
    /// </summary>
    public static FileProcessingPlan Apply(FileProcessingPlan plan, string? fallback)
    {
        if (!Valid(fallback)) throw new InvalidOperationException("Choose a valid archive extraction layout.");
        return fallback is null ? plan : plan with
        {
            Steps = plan.Steps.Select(s => s.Op == "extractArchive" && s.ExtractionLayout is null
                ? s with { ExtractionLayout = fallback }
                : s).ToList(),
        };
    }
}
