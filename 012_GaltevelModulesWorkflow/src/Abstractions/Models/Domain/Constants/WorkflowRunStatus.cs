/*
 * Run states are numbered from 0, so an unset status reads Queued.
 */
namespace Galtevel.Modules.Workflow.Abstractions.Models.Domain.Constants;

public enum WorkflowRunStatus
{
    Queued,
    Running,
    Paused,
    Cancelling,
    Completed,
    Failed,
    Canceled,
    TimedOut
}
