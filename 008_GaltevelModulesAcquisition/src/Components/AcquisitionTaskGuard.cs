using Galtevel.Modules.Acquisition.Abstractions.Models.Db;

namespace Galtevel.Modules.Acquisition.Components;

/// <summary>
/// Precondition guard shared by task control and configuration paths. A
/// soft-deleted task keeps its files and execution history, but must never be
/// restored, started, edited or deleted again.
/// </summary>
public static class AcquisitionTaskGuard
{
    public static void EnsureNotDeleted(AcquisitionTaskDbModel task)
    {
        // Any DeletedAt value counts as deleted, whatever its time.
        if (task.DeletedAt.HasValue)
        {
            // The ACQUISITION_TASK_DELETED prefix gives callers a fixed code to match apart from
            // the readable text.
            throw new InvalidOperationException(
                "ACQUISITION_TASK_DELETED: This task was deleted. Its files and execution history are retained.");
        }
    }
}
