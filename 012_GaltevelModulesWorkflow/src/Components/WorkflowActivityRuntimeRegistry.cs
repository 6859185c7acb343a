/*
 * Builds a runtime snapshot for one workflow activity per call, handing the whole read to a
 * plug-in provider when one claims the activity kind, and otherwise assembling a fallback from the
 * optional descriptor registry and the context's current progress.
 */
using Galtevel.Modules.Workflow.Abstractions.Components;
using Galtevel.Modules.Workflow.Abstractions.Models.Domain;

namespace Galtevel.Modules.Workflow.Components;

/// <summary>
/// Resolves plug-in activity runtime snapshots (scoped). The first provider that handles
/// the activity kind supplies the snapshot; otherwise capability identity comes from
/// <see cref="IWorkflowActivityRegistry"/> descriptors and task progress fills stage/progress.
/// </summary>
public sealed class WorkflowActivityRuntimeRegistry
{
    /// <summary>
    /// Scanned in enumeration order on every read, so when several providers accept a kind,
    /// registration order decides.
    /// </summary>
    private readonly IEnumerable<IWorkflowActivityRuntimeProvider> _providers;
    private readonly IWorkflowActivityRegistry? _activities;

    public WorkflowActivityRuntimeRegistry(
        IEnumerable<IWorkflowActivityRuntimeProvider> providers,
        IWorkflowActivityRegistry? activities = null)
    {
        _providers = providers;
        _activities = activities;
    }

    public async ValueTask<WorkflowActivityRuntimeSnapshot> ReadAsync(
        WorkflowActivityRuntimeContext context,
        CancellationToken ct = default)
    {
        // Cancellation is checked before any provider is queried, and the token is also passed on
        // to the chosen provider.
        ct.ThrowIfCancellationRequested();
        var provider = _providers.FirstOrDefault(p => p.CanHandle(context.ActivityKind));
        if (provider != null) return await provider.ReadAsync(context, ct);
        var activity = _activities?.Get(context.ActivityKind);
        // Stage is always copied, but Progress and ProgressScope are set only for StageProgress
        // within 0 to 100: 40 gives Progress 40 with scope "activity", while 150 leaves both null.
        // Capability carries only Kind and DisplayName.
        return new WorkflowActivityRuntimeSnapshot
        {
            Capability = activity is null ? null : new WorkflowCapabilityRuntime(
                activity.Kind, activity.DisplayName, null, null, null, null, null),
            Stage = context.CurrentProgress?.Stage,
            Progress = context.CurrentProgress?.StageProgress is >= 0 and <= 100
                ? context.CurrentProgress.StageProgress.Value : null,
            ProgressScope = context.CurrentProgress?.StageProgress is >= 0 and <= 100
                ? "activity" : null,
        };
    }
}
