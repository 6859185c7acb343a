namespace Galtevel.Modules.Workflow.Abstractions.Components;

/// <summary>What an activity sees while it processes an item of a run.</summary>
public sealed record WorkflowExecutionContext(
    IServiceProvider Services,
    string ConfigJson,
    IReadOnlyList<WorkflowPlannedActivity> FollowingActivities)
{
    /// <summary>The same context for a later planned activity, with its config and the activities after it.</summary>
    public WorkflowExecutionContext ForPlannedActivity(string configJson, IReadOnlyList<WorkflowPlannedActivity> following) =>
        this with { ConfigJson = configJson, FollowingActivities = following };
}

public sealed record WorkflowItemOutcome;

public sealed record WorkflowValidationContext;

public sealed record WorkflowValidationIssue;
