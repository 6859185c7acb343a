namespace Galtevel.Modules.Federation.Identity;

/// <summary>
/// Who this node is to its peers: a fixed node id, the epoch of the library it serves, and the
/// display name shown to a managing device.
/// </summary>
public sealed record NodeIdentity(string NodeId, string LibraryEpoch, string Name);

public interface INodeIdentityProvider
{
    Task<NodeIdentity> GetAsync(CancellationToken ct);
}
