using Galtevel.Modules.Federation.Identity;
using Newtonsoft.Json;

namespace Galtevel.Service.Components.Federation.MetadataReplicas;

/// <summary>
/// A managed library this instance replicates: the epoch of its last completed head read, and the
/// error of its last failed sync (Denied when the device refused this manager).
/// </summary>
public sealed record MetadataReplicaRegistration(string ServerId, string? LibraryEpoch, string? Name = null,
    bool Denied = false, string? ErrorCode = null, string? Error = null);

/// <summary>The registrations, kept as "metadata-replicas/registry.json" in the federation data directory.</summary>
public sealed class MetadataReplicaRegistry(IFederationDataDirectory directory)
{
    private readonly SemaphoreSlim _gate = new(1);

    private string FilePath => Path.Combine(directory.Ensure(), "metadata-replicas", "registry.json");

    public async Task<IReadOnlyList<MetadataReplicaRegistration>> ReadAsync(CancellationToken ct)
    {
        await _gate.WaitAsync(ct);
        try { return await LoadAsync(ct); }
        finally { _gate.Release(); }
    }

    /// <summary>Replaces the server's registration with the one <paramref name="update"/> makes of it (null when there is none).</summary>
    public async Task UpdateAsync(string serverId, Func<MetadataReplicaRegistration?, MetadataReplicaRegistration> update, CancellationToken ct)
    {
        await _gate.WaitAsync(ct);
        try
        {
            var registrations = await LoadAsync(ct);
            var updated = update(registrations.SingleOrDefault(r => r.ServerId == serverId));
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            await File.WriteAllTextAsync(FilePath + ".tmp", JsonConvert.SerializeObject(
                registrations.Where(r => r.ServerId != serverId).Append(updated)), ct);
            File.Move(FilePath + ".tmp", FilePath, true);
        }
        finally { _gate.Release(); }
    }

    private async Task<List<MetadataReplicaRegistration>> LoadAsync(CancellationToken ct) => File.Exists(FilePath)
        ? JsonConvert.DeserializeObject<List<MetadataReplicaRegistration>>(await File.ReadAllTextAsync(FilePath, ct)) ?? []
        : [];
}
