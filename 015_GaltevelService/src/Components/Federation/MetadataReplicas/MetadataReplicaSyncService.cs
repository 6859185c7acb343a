using Microsoft.Extensions.DependencyInjection;

namespace Galtevel.Service.Components.Federation.MetadataReplicas;

/// <summary>Pulls every managed device's metadata feed into this manager's replicas.</summary>
public sealed class MetadataReplicaSyncService
{
    /// <summary>One sync round over all managed devices; reports each device's name and resource count.</summary>
    public Task SyncAllAsync(IServiceProvider services, CancellationToken ct, Func<string, long, Task>? progress = null) =>
        services.GetRequiredService<MetadataReplicaCoordinator>().RunCycleAsync(progress, null, ct);
}
