using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Galtevel.Modules.Workflow.Artifacts;
using Galtevel.Modules.Workflow.Abstractions.Models.View;
using Galtevel.Modules.Workflow.Components;
using Microsoft.EntityFrameworkCore;

namespace Galtevel.Modules.Workflow.Services;

/// <summary>
/// LastRunId and Gate are mutable state meant to be shared; Gate admits one holder at a time.
/// </summary>
public sealed class WorkflowSourceIndexCursor
{
    public int LastRunId { get; set; }
    public SemaphoreSlim Gate { get; } = new(1, 1);
}

/// <summary>
/// Reads artifact listings of a workflow run. An artifact is only served when it is referenced by the outputs or inputs
/// of the run's node executions, its manifest exists, and every manifest path is a safe relative path.
/// </summary>
public sealed class WorkflowOutputQueryService<TDbContext>(
    TDbContext db,
    IArtifactOperationStore artifacts
)
    where TDbContext : DbContext
{
    private async Task<ArtifactRecord?> ReadOwnedManifestAsync(int runId, string artifactId, CancellationToken ct)
    {
        var tracked = await db.Set<Galtevel.Modules.Workflow.Abstractions.Models.Db.WorkflowNodeExecutionDbModel>()
            .AsNoTracking()
            .Where(n => n.WorkflowRunId == runId)
            .Select(n => new { n.OutputsJson, n.InputsJson })
            .ToListAsync(ct);
        // The artifact must appear as an "artifact" binding in some node execution's outputs or
        // inputs of this run; otherwise an artifact id from another run would be served through
        // this run's page.
        var bound = tracked.SelectMany(n => new[] { n.OutputsJson, n.InputsJson })
            .Any(json => WorkflowOutputMetadataCapture.Read(json, includeDetails: false).Any(b =>
                b.Kind == "artifact" && b.ArtifactId == artifactId));
        if (!bound) return null;

        ArtifactRecord? record;
        try { record = await artifacts.GetArtifactAsync(artifactId, ct); }
        catch (Exception e) when (e is InvalidDataException or JsonException or ArgumentException) { return null; }
        if (record == null) return null;

        // Every manifest path must be a relative path that stays strictly under the directory it owns.
        // Without this, a corrupt/tampered manifest can make the UI read arbitrary files on the machine via the artifact page.
        var parsedManifest = record.Manifest;
        if (parsedManifest?.Entries == null ||
            parsedManifest.Entries.Any(e =>
                e == null || e.Length < 0 || string.IsNullOrWhiteSpace(e.RelativePath) ||
                Path.IsPathRooted(e.RelativePath) ||
                e.RelativePath.Replace('\\', '/').Split('/').Any(p => p is ".." or ".")))
            return null;
        return record;
    }

    /// <summary>Flat view: every file of the artifact, paginated.</summary>
    public async Task<WorkflowArtifactFilesView?> GetArtifactFilesAsync(int runId, string artifactId, int pageIndex = 1,
        int pageSize = 100, CancellationToken ct = default)
    {
        var record = await ReadOwnedManifestAsync(runId, artifactId, ct);
        if (record == null) return null;

        var manifest = record.Manifest;
        pageIndex = Math.Max(1, pageIndex);
        pageSize = Math.Clamp(pageSize, 1, 200);
        // The product is computed in long and capped, so a huge pageIndex yields an empty page
        // instead of overflowing; e.g. pageIndex 3, pageSize 50 skips 100 entries.
        var skip = (int)Math.Min(int.MaxValue, (pageIndex - 1L) * pageSize);

        return new WorkflowArtifactFilesView(
            artifactId,
            record.State.ToString().ToLowerInvariant(),
            manifest.Entries.Count,
            manifest.Entries.Sum(e => e.Length),
            pageIndex,
            pageSize,
            manifest.Entries.Skip(skip).Take(pageSize).ToList())
        { Directory = record.RootDirectory };
    }

    /// <summary>
    /// Directory listing of the artifact: direct children (folders first) of <paramref name="directory" />, paginated.
    /// <paramref name="directory" /> is a '/'-separated relative path; the empty string is the artifact root.
    /// Returns null when the artifact isn't bound to this run, its manifest is rejected, <paramref name="directory" />
    /// is not a safe relative path, or a requested subdirectory has no entries.
    /// <paramref name="locateSingleFile" />: when the request is for the root of an artifact with a single file,
    /// the directory holding that file is listed instead.
    /// </summary>
    public async Task<WorkflowArtifactDirectoryView?> GetArtifactDirectoryAsync(
        int runId, string artifactId, string directory, int pageIndex, int pageSize, CancellationToken ct,
        bool locateSingleFile = false)
    {
        // Reject unsafe relative paths before reading the manifest.
        var parent = directory ?? "";
        // The requested directory must already be '/'-separated with no empty, "." or ".."
        // segments; a trailing or doubled slash produces an empty segment and is rejected.
        if (parent.Length > 8192 || parent.Contains('\\') || parent.Contains('\0') ||
            (parent.Length > 0 && parent.Split('/').Any(s => s is "" or "." or "..")))
            return null;

        var record = await ReadOwnedManifestAsync(runId, artifactId, ct);
        if (record == null) return null;

        // A single-file artifact opened at the root: list the directory that holds the file.
        // An explicit subdirectory request is always honored verbatim.
        if (locateSingleFile && parent.Length == 0 && record.Manifest.Entries.Count == 1)
        {
            var rel = record.Manifest.Entries[0].RelativePath.Replace('\\', '/');
            var slash = rel.LastIndexOf('/');
            // A file at the artifact root, or with a leading slash at index 0, leaves parent
            // empty, so the root is listed.
            parent = slash > 0 ? rel[..slash] : "";
        }


        // Build the children map over the whole manifest: one pass, no data beyond what the flat manifest already holds.
        var prefix = parent.Length == 0 ? "" : parent + "/";
        var children = new Dictionary<string, WorkflowArtifactDirectoryEntry>(StringComparer.Ordinal);
        long totalBytes = 0;
        foreach (var entry in record.Manifest.Entries)
        {
            ct.ThrowIfCancellationRequested();
            // totalBytes counts every entry in the artifact, not just those under the listed
            // directory.
            totalBytes += entry.Length;

            var rel = entry.RelativePath.Replace('\\', '/');
            // The length check skips an entry equal to the prefix itself; with prefix "a/" the
            // entry "a/b/c" yields directory "a/b" and "a/x" yields file "a/x".
            if (!rel.StartsWith(prefix, StringComparison.Ordinal) || rel.Length <= prefix.Length) continue;

            var slash = rel.IndexOf('/', prefix.Length);
            if (slash < 0)
            {
                // A later duplicate path overwrites the earlier file entry, so each path appears
                // once.
                children[rel] = new WorkflowArtifactDirectoryEntry(rel, false, entry.Length);
            }
            else
            {
                var dir = rel[..slash];
                // A deeper entry contributes its first-level directory once.
                children.TryAdd(dir, new WorkflowArtifactDirectoryEntry(dir, true, null));
            }
        }

        // A requested subdirectory without entries does not exist.
        if (parent.Length > 0 && children.Count == 0) return null;

        // Pagination is applied to the direct children, so the page count follows children.Count,
        // not the manifest size.
        pageSize = Math.Clamp(pageSize, 1, 200);
        pageIndex = Math.Max(1, pageIndex);
        var skip = (int)Math.Min(int.MaxValue, (pageIndex - 1L) * pageSize);

        // Directories always precede files, each group sorted ordinally.
        return new WorkflowArtifactDirectoryView(
            artifactId,
            record.State.ToString().ToLowerInvariant(),
            parent,
            record.Manifest.Entries.Count,
            totalBytes,
            children.Count,
            pageIndex,
            pageSize,
            children.Values
                .OrderByDescending(e => e.IsDirectory)
                .ThenBy(e => e.RelativePath, StringComparer.Ordinal)
                .Skip(skip)
                .Take(pageSize)
                .ToArray());
    }
}
