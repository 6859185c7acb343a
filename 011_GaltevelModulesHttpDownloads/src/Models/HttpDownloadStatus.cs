/*
 * Names the states a download job can be in.
 */
namespace Galtevel.Modules.HttpDownloads.Models;

public enum HttpDownloadStatus
{
    /// <summary>
    /// Numbering starts at 1, so a default zero value matches no named state.
    /// </summary>
    Queued = 1,
    Running = 2,
    Stopping = 3,
    Stopped = 4,
    Completed = 5,
    Failed = 6,
}
