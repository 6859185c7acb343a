/*
 * Decides whether an artifact operation that feeds a file property value or a file resource still
 * points at a live resource, and builds the inputs a transport step needs for that resource. Both
 * public methods first reject every other consumer kind. They then ask ResolveLiveResourceIdsAsync
 * which resource ids the source artifact still backs, and match those ids against the owner ids
 * passed in. CaptureTransportInputAsync then loads the matching resource through the bulk
 * modification service and packages its directory, type and entry position.
 */
using System.Text.Json;
using Galtevel.Modules.BulkModification.Abstractions.Services;
using Galtevel.Modules.Workflow.Abstractions.Services;
using Galtevel.Modules.Workflow.Artifacts;

namespace Galtevel.Service.Components.FileProcessing;

internal sealed partial class ArtifactCleanupReferenceGuard
{
    private readonly IBulkModificationService _bulkModificationService;

    public ArtifactCleanupReferenceGuard(IBulkModificationService bulkModificationService)
    {
        _bulkModificationService = bulkModificationService;
    }

    public async Task<bool> IsLiveAsync(
        ArtifactOperationDbModel operation,
        ArtifactRecord source,
        IReadOnlyList<int> owners,
        CancellationToken ct = default)
    {
        if (operation.ConsumerKind is not (ArtifactConsumerKinds.FilePropertyValue
            or ArtifactConsumerKinds.FileResource))
        {
            return false;
        }

        var liveResourceIds = await ResolveLiveResourceIdsAsync(source, ct);
        // A match needs exactly one owner. For FileResource that owner must equal the operation's
        // consumer resource id; otherwise it must be among the live ids. For example, owners [7]
        // with live ids {3, 7} for a FilePropertyValue gives true. A null or empty live set gives
        // false.
        return liveResourceIds is not null && liveResourceIds.Count != 0 && owners.Count == 1 &&
               (operation.ConsumerKind == ArtifactConsumerKinds.FileResource
                   ? owners[0] == operation.ConsumerResourceId
                   : liveResourceIds.Contains(owners[0]));
    }

    public async Task<TransportInput?> CaptureTransportInputAsync(
        ArtifactOperationDbModel operation,
        ArtifactRecord source,
        IReadOnlyList<int> owners,
        CancellationToken ct = default)
    {
        if (operation.ConsumerKind is not (ArtifactConsumerKinds.FilePropertyValue
            or ArtifactConsumerKinds.FileResource))
        {
            return null;
        }

        // For FilePropertyValue this gate only needs some positive id among the owners or their
        // enhancement reference closure. The single-owner rule is applied later, when resourceId
        // is chosen.
        var ownerCheck = operation.ConsumerKind == ArtifactConsumerKinds.FileResource
            ? owners.Count == 1 && owners[0] == operation.ConsumerResourceId
            : (await UnionEnhancementReferenceClosureAsync(owners, ct))
                .Union(owners)
                .Any(id => id > 0);
        if (!ownerCheck) return null;

        var liveResourceIds = await ResolveLiveResourceIdsAsync(source, ct);
        if (liveResourceIds is not { Count: > 0 }) return null;

        var resources = await _bulkModificationService.ResolveResourcesAsync(liveResourceIds, ct);
        // With several owners on a FilePropertyValue no id can be chosen, so the next check
        // returns null.
        var resourceId = operation.ConsumerKind == ArtifactConsumerKinds.FileResource
            ? operation.ConsumerResourceId
            : owners.Count == 1 ? owners[0] : (int?)null;
        if (resourceId is not int && operation.ConsumerKind == ArtifactConsumerKinds.FilePropertyValue)
            return null;
        if (resourceId is not { } actualOwnerResourceId ||
            !liveResourceIds.Contains(actualOwnerResourceId))
        {
            return null;
        }
        var resource = resources.FirstOrDefault(r => r.Id == actualOwnerResourceId);
        // Only resources whose directory type is a defined PathType value and that have an entry
        // can be cast and transported.
        if (!Enum.IsDefined(typeof(PathType), resource.Dir.Type) || resource.Entry is null)
            return null;

        // Both paths are normalized with GetFullPath and compared case-insensitively; FindIndex
        // gives -1 when no entry matches.
        var entryIndex = resource.Dir.Entries.FindIndex(entry => string.Equals(
            Path.GetFullPath(entry.FullPath),
            Path.GetFullPath(resource.Entry.FullPath),
            StringComparison.OrdinalIgnoreCase));
        // The operation id string serves as both the pipeline id and the file adapter's id.
        return new TransportInput(
            source, operation.Id.ToString(), resource.Dir.Path,
            (PathType)resource.Dir.Type, resource.IsMediaLibraryV2, entryIndex,
            new GaltevelFileAdapter(operation.Id.ToString(), resource.Dir.Path));
    }

    public sealed record TransportInput(
        ArtifactRecord Source,
        string PipelineId,
        string ResourceDirectory,
        PathType ResourceDirectoryType,
        bool IsMediaLibraryV2,
        int? ResourceDirectoryEntryIndex,
        GaltevelFileAdapter FileAdapter);
}
