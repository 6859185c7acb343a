namespace Galtevel.RenviRix.Business.Components.Downloader.Models.Db;

/// <summary>
/// A download task of the download center. A task carried out by a download manager names its
/// job as ManagedDownloadId ("http:{id}" or "bt:{id}"); UserStopped is set while the user holds it.
/// </summary>
public class DownloadTaskDbModel
{
    public int Id { get; set; }
    public string Name { get; set; } = null!;
    /// <summary>What the task downloads, such as the link.</summary>
    public string Key { get; set; } = null!;
    public DownloadTaskStatus Status { get; set; }
    public string? DownloadPath { get; set; }
    public string? Message { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
    public DateTime? CompletedAt { get; set; }
    public string? ManagedDownloadId { get; set; }
    public bool UserStopped { get; set; }
}

public enum DownloadTaskStatus
{
    Queued = 1,
    Downloading = 2,
    Stopped = 3,
    Completed = 4,
    Failed = 5
}
