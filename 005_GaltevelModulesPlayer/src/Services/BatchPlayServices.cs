using Galtevel.Modules.Player.Abstractions.Components;
using Galtevel.Modules.Player.Abstractions.Services;

namespace Galtevel.Modules.Player.Services;

/// <summary>Looks for the common players by name on this device.</summary>
public sealed class PlayerDiscoveryService(IPlayerExecutableLocator locator) : IPlayerDiscoveryService
{
    private static readonly string[] KnownPlayers = ["mpv", "vlc", "mpc-hc64", "PotPlayerMini64"];

    public IReadOnlyList<string> DiscoverPlayers() =>
        KnownPlayers.Select(locator.Locate).OfType<string>().ToList();
}

/// <summary>
/// Plays the resources' local files in the first of their profiles' players found on this device,
/// or else in a discovered player, and marks each resource played with its first file.
/// </summary>
public sealed class BatchPlayService(
    IBatchPlayResourceSource source,
    IBatchPlayFileResolver files,
    IPlayerExecutableLocator locator,
    IPlayerDiscoveryService discovery,
    IBatchPlayProcessLauncher launcher) : IBatchPlayService
{
    public async Task<BatchPlayResult> PlayAsync(int[] resourceIds, CancellationToken ct)
    {
        var snapshot = await source.GetSnapshotAsync(resourceIds, ct);
        var byResource = snapshot.Files.Select(f => (f.ResourceId, Files: files.Resolve(f.Files))).Where(f => f.Files.Count > 0).ToList();
        var playlist = byResource.SelectMany(f => f.Files).ToList();
        if (playlist.Count == 0) throw new InvalidOperationException("None of the resources has a local file to play.");
        var player = snapshot.Players.Select(p => locator.Locate(p.ExecutablePath!)).OfType<string>().FirstOrDefault()
                     ?? discovery.DiscoverPlayers().FirstOrDefault()
                     ?? throw new InvalidOperationException("No player was found on this device.");
        launcher.Launch(player, playlist);
        await source.MarkPlayedAsync(byResource.ToDictionary(f => f.ResourceId, f => f.Files[0]), ct);
        return new BatchPlayResult(player, playlist);
    }
}
