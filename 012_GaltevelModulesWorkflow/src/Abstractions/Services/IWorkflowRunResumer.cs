namespace Galtevel.Modules.Workflow.Abstractions.Services;

/// <summary>Runs an unfinished workflow run on from its current step.</summary>
public interface IWorkflowRunResumer
{
    Task ResumeAsync(int runId, CancellationToken ct = default);
}
