/*
 * Defines a predefined background task with a 15-second interval. Each run resolves
 * MetadataReplicaSyncService from a new DI scope and awaits SyncAllAsync with the run's
 * cancellation token. Every progress callback from the sync becomes a localized process text on
 * the running task.
 */
using Galtevel.Abstractions.Components.Localization;
using Galtevel.Abstractions.Components.Tasks;
using Microsoft.Extensions.DependencyInjection;

namespace Galtevel.Service.Components.Federation.MetadataReplicas;

/// <summary>Background task that periodically synchronizes metadata replicas
/// and reports progress.</summary>
public sealed class MetadataSyncTask : AbstractPredefinedBTaskBuilder
{
    public MetadataSyncTask(IServiceProvider services, IGaltevelLocalizer localizer)
        : base(services, localizer)
    {
    }

    public override string Id => "MetadataSync";

    public override bool IsEnabled() => true;

    public override TimeSpan? GetInterval() => TimeSpan.FromSeconds(15);

    public override async Task RunAsync(BTaskArgs args)
    {
        // A new scope per run lets scoped services resolved for the sync be disposed when RunAsync
        // returns.
        using var scope = Services.CreateScope();
        var sync = scope.ServiceProvider.GetRequiredService<MetadataReplicaSyncService>();
        await sync.SyncAllAsync(
            args.ServiceProvider,
            args.CancellationToken,
            (name, count) => args.UpdateTask(task =>
            {
                task.SetProcess(BTaskText.Localize(
                    Localizer,
                    "BTask_Process_MetadataSync_Resources",
                    name,
                    count));
            }));
    }
}
