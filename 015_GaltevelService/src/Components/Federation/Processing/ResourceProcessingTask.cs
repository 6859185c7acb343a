/*
 * Registers a recurring background task that, on each run, asks the shared processing coordinator
 * to drain its pending resource jobs. General progress goes straight to the task, and per-job
 * progress is shown as a localized processed-count message.
 */
using System;
using System.Threading.Tasks;
using Galtevel.Abstractions.Components.Localization;
using Galtevel.Abstractions.Components.Tasks;
using Galtevel.Abstractions.Models.Domain;
using Galtevel.Modules.Federation.Extensions;
using Galtevel.Modules.Federation.Models;
using Galtevel.Service.Components.Tasks;

namespace Galtevel.Service.Components.Federation.Processing;

/// <summary>
/// Drives resource processing jobs. Runs every 2 seconds.
/// </summary>
public sealed class ResourceProcessingTask(IServiceProvider services, IGaltevelLocalizer localizer)
    : AbstractPredefinedBTaskBuilder(services, localizer)
{
    public override string Id => "ResourceProcessing";

    public override bool IsEnabled() => true;

    public override TimeSpan? GetInterval() => TimeSpan.FromSeconds(2);

    protected override async Task RunAsync(BTaskArgs args)
    {
        var coordinator = ProcessingCoordinator.Instance;
        // Instance can be null, so a run with no coordinator finishes at once without touching
        // task progress.
        if (coordinator == null) return;

        await coordinator.DrainAsync(
            onProgress: args.UpdateTask,
            onJobProgress: (ResourceProcessingJobView job) => args.UpdateTask(t =>
            {
                // The process text comes from the reporting job's ProcessedCount, inserted into
                // the localized resource string.
                t.SetProcess(BTaskText.Localize(Localizer, "BTask_Process_ResourceProcessing_Resources", job.ProcessedCount));
            }),
            localizer: Localizer,
            ct: args.CancellationToken);
    }
}
