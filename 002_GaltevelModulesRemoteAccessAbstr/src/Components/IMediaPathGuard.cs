namespace Galtevel.Modules.RemoteAccess.Abstractions.Components;

/// <summary>Tells whether a local path may be served to a restricted remote caller.</summary>
public interface IMediaPathGuard
{
    Task<bool> IsServableAsync(string path, CancellationToken ct);
}
