namespace Galtevel.Modules.RemoteAccess.Abstractions.Models;

/// <summary>What this instance is: the desktop program, or a headless server managed by one.</summary>
public enum ServerKind
{
    Desktop = 1,
    Headless = 2
}

/// <summary>An instance's own full identity, where the host registers one.</summary>
public interface IServerSelfDescription
{
    ServerKind Kind { get; }
}
