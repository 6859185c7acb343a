/*
 * Run action providers: CanHandle gates a context and DescribeAsync lists its action descriptors;
 * WorkflowRunActionMode sits alongside.
 */
namespace Galtevel.Modules.Workflow.Abstractions.Components;

public enum WorkflowRunActionMode
{
}

public interface IWorkflowRunActionProvider
{
    bool CanHandle(WorkflowRunActionContext context);
    ValueTask<IReadOnlyList<WorkflowRunActionDescriptor>> DescribeAsync(WorkflowRunActionContext context, CancellationToken ct);
}
