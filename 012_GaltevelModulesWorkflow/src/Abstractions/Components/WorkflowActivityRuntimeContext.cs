/*
 * Records the state of one activity within a workflow run, including its run, optional step, kind,
 * run status, any live progress and its evidence list, and exposes that live progress only when it
 * actually belongs to this activity.
 */
using Galtevel.Modules.Workflow.Abstractions.Models.Domain;
using Galtevel.Modules.Workflow.Abstractions.Models.Domain.Constants;

namespace Galtevel.Modules.Workflow.Abstractions.Components;

public sealed record WorkflowActivityRuntimeContext(
    int WorkflowRunId,
    int? StepIndex,
    string ActivityKind,
    WorkflowRunStatus Status,
    WorkflowTaskProgress? LiveProgress,
    IReadOnlyList<IWorkflowActivityRuntimeEvidence> Evidence)
{
    /// <summary>
    /// Progress is returned only if a step index is set, the run is Running, and the progress has
    /// the same run id, step and activity kind; for example, progress for step 2 seen while this
    /// context is at step 3 gives null.
    /// </summary>
    public WorkflowTaskProgress? CurrentProgress => StepIndex is { } stepIndex &&
                                                    Status == WorkflowRunStatus.Running &&
                                                    LiveProgress is { } progress &&
                                                    progress.WorkflowRunId == WorkflowRunId &&
                                                    progress.StepIndex == stepIndex &&
                                                    progress.ActivityKind == ActivityKind
        ? progress
        : null;
}
