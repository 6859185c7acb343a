namespace Galtevel.Modules.Workflow.Abstractions.Components;

/// <summary>
/// By default every configured instance passes a downstream demand through; implementers may refuse
/// per config.
/// </summary>
public interface IWorkflowArtifactTransparentActivity : IWorkflowCheckpointedActivity
{
    /// <summary>
    /// True when a concrete configured instance may remain item-transparent in
    /// front of a downstream file-open demand. A match is still mandatory: the
    /// planner never forwards an arbitrary container to a downstream activity.
    /// </summary>
    bool PreservesArtifactDemand(string configJson) => true;
}
