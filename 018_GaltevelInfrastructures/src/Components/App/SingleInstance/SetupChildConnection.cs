namespace Galtevel.Infrastructures.Components.App.SingleInstance;

/// <summary>
/// Stand-in for the desktop window host: the connection to the workspace coordinator that started
/// this process. This program runs without that coordinator, so Current is always null and a
/// switch to another workspace is refused by its callers.
/// </summary>
public sealed class SetupChildConnection
{
    private SetupChildConnection()
    {
    }

    public static SetupChildConnection? Current => null;

    public Task RequestWorkspaceSwitchAsync(string profileId, bool commit) =>
        throw new NotSupportedException("No desktop workspace coordinator is connected.");
}

/// <summary>Activates the window of a running instance; there is no desktop window here.</summary>
public static class DesktopSetupBootstrap
{
    public static Task<bool> TryActivateExistingAsync(string[] args, string anchorDirectory, CancellationToken? cancellationToken) =>
        Task.FromResult(false);
}
