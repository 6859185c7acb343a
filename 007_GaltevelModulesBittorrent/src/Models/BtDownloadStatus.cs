/*
 * Download job states are numbered from 1, so the default value 0 names no state.
 */
namespace Galtevel.Modules.Bittorrent.Models;

/// <summary>下载任务状态</summary>
public enum BtDownloadStatus
{
    Queued = 1,
    Running,
    Stopping,
    Stopped,
    Completed,
    Failed
}
