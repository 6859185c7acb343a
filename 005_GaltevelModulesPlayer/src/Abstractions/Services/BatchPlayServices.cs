namespace Galtevel.Modules.Player.Abstractions.Services;

/// <summary>Players installed on this device.</summary>
public interface IPlayerDiscoveryService
{
    IReadOnlyList<string> DiscoverPlayers();
}

/// <summary>Plays the files of several resources in one player.</summary>
public interface IBatchPlayService
{
    Task<BatchPlayResult> PlayAsync(int[] resourceIds, CancellationToken ct);
}

/// <summary>The player started and the files handed to it.</summary>
public record BatchPlayResult(string Player, IReadOnlyList<string> Files);
