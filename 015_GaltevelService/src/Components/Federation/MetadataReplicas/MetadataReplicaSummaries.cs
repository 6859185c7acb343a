namespace Galtevel.Service.Components.Federation.MetadataReplicas;

/// <summary>
/// Summary reads (acquisition drafts, memos) a replica could answer. The device's metadata feed
/// sends resources only, so a replica holds no summaries and every summary read goes to the device.
/// </summary>
public static class MetadataReplicaSummaries
{
    public static bool Supports(string operation) => false;

    public static Task<object> ReadAsync(MetadataReplicaStore store, ReplicaIdentity owner, ManagedLibraryRequest request, CancellationToken ct)
        => throw new NotSupportedException($"The metadata replica holds no summaries for {request.Operation}.");
}
