using Galtevel.Abstractions.Models.Domain;

namespace Galtevel.Modules.Player.Abstractions.Components;

/// <summary>Where batch play reads the resources' playable files and players.</summary>
public interface IBatchPlayResourceSource
{
    Task<BatchPlayResourceSnapshot> GetSnapshotAsync(int[] resourceIds, CancellationToken ct);
    Task MarkPlayedAsync(IReadOnlyDictionary<int, string> playedByResourceId, CancellationToken ct);
}

/// <summary>The local files of one resource.</summary>
public record BatchPlayResourceFiles(int ResourceId, List<string> Files);

/// <summary>The requested resources' files, their players, and the player options of each resource.</summary>
public record BatchPlayResourceSnapshot(
    List<BatchPlayResourceFiles> Files,
    List<MediaLibraryPlayer> Players,
    Dictionary<int, ResourceProfilePlayerOptions> OptionsByResource);
