/*
 * Immutable records describe paged views of a workflow artifact: a page of manifest entries with
 * file totals, and a page of one directory's child entries.
 */
using Galtevel.Modules.Workflow.Artifacts;

namespace Galtevel.Modules.Workflow.Abstractions.Models.View;

public sealed record WorkflowArtifactFilesView(
    string ArtifactId,
    string State,
    int FileCount,
    long TotalBytes,
    int PageIndex,
    int PageSize,
    IReadOnlyList<ArtifactManifestEntry> Entries
)
{
    /// <summary>
    /// Directory sits outside the positional constructor, so callers set it with an object
    /// initializer; otherwise it stays null despite the non-nullable type.
    /// </summary>
    public string Directory { get; init; } = default!;
}

public sealed record WorkflowArtifactDirectoryEntry(string RelativePath, bool IsDirectory, long? Length);

public sealed record WorkflowArtifactDirectoryView(
    string ArtifactId,
    string State,
    string RelativeDirectory,
    int FileCount,
    long TotalBytes,
    int ChildCount,
    int PageIndex,
    int PageSize,
    IReadOnlyList<WorkflowArtifactDirectoryEntry> Entries
);
