namespace Galtevel.Modules.Federation.Security;

/// <summary>Who a federation route serves.</summary>
public enum FederationEndpointKind
{
    /// <summary>Not a federation route.</summary>
    None,
    /// <summary>The owner's administration of its managed devices, from its own UI only.</summary>
    Management,
    /// <summary>Called by a peer node, which proves itself with its own signature.</summary>
    PeerHttp,
    /// <summary>Reached by a device before it is paired.</summary>
    RemotePairingBootstrap,
    /// <summary>Called by a process on this machine only.</summary>
    LocalIpc
}

[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, Inherited = true)]
public sealed class FederationEndpointAttribute(FederationEndpointKind kind) : Attribute
{
    public FederationEndpointKind Kind { get; } = kind;
}
