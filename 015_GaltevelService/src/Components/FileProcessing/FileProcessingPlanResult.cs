/*
 * Holds one pipeline step's outcome: whether it completed, its files and output directory, and
 * optional details such as password prompts, storage policies, lineage or a path conflict. Each
 * detail defaults to null or false, so a step sets only what applies.
 */
using Galtevel.Modules.Workflow.Artifacts;

namespace Galtevel.Service.Components.FileProcessing;

/// <summary>
/// 文件处理流水线的单步结果。
/// </summary>
public record FileProcessingPlanResult(
    bool Completed,
    IReadOnlyList<string> Files,
    string OutputDirectory,
    string? Message = null,
    string? StepId = null,
    bool NeedsPassword = false,
    IReadOnlyList<string>? TriedPasswords = null,
    IReadOnlyList<string>? ExtractedFiles = null,
    ArtifactStoragePolicy? StoragePolicy = null,
    IReadOnlyDictionary<string, ArtifactStoragePolicy>? FilePolicies = null,
    string? StorageTitle = null,
    string? FailureCode = null,
    FileLineage? FileLineage = null,
    IReadOnlyList<string>? Directories = null,
    ArtifactDirectoryProvenance? DirectoryProvenance = null,
    IReadOnlyDictionary<string, string>? ExtractionLayouts = null,
    string? RequiredComponentId = null,
    FileProcessingPathConflict? PathConflict = null
)
{
    /// <summary>
    /// Set only through an object initializer, not the positional constructor, and left out of
    /// Deconstruct, but it still counts in record equality.
    /// </summary>
    internal IncompleteArchiveGroup? IncompleteArchiveGroup { get; init; }

    /// <summary>
    /// Internal, like its neighbours, so only this assembly can set or read it; it stays null
    /// unless a step assigns it.
    /// </summary>
    internal IReadOnlyList<string>? RetainedArchiveFiles { get; init; }

    internal IReadOnlyList<string>? RetainedGroupTokens { get; init; }
}
