/*
 * Lists the lifecycle states of a background task and gives two helpers that sort them into
 * finished and active-or-pending.
 */
namespace Galtevel.Abstractions.Models.Domain.Constants;

public enum BTaskStatus
{
    /// <summary>
    /// Numbering starts at 1, so default(BTaskStatus), which is 0, matches no named state.
    /// </summary>
    NotStarted = 1,
    Queued,
    WaitingForDependencies,
    WaitingForConcurrency,
    Running,
    Pausing,
    Paused,
    Resuming,
    Stopping,
    Cancelling,
    Completed,
    Cancelled,
    Error
}

public static class BTaskStatusExtensions
{
    public static bool IsFinished(this BTaskStatus status) =>
        status is BTaskStatus.Completed or BTaskStatus.Cancelled or BTaskStatus.Error;

    /// <summary>
    /// NotStarted and Paused fall into neither group: they are not finished, and they are not
    /// active or pending.
    /// </summary>
    public static bool IsActiveOrPending(this BTaskStatus status) =>
        status is BTaskStatus.Queued or BTaskStatus.WaitingForDependencies or BTaskStatus.WaitingForConcurrency or
            BTaskStatus.Running or BTaskStatus.Pausing or BTaskStatus.Resuming or BTaskStatus.Stopping or
            BTaskStatus.Cancelling;
}
