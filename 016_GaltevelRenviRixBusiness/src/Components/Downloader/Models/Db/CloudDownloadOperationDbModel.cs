namespace Galtevel.RenviRix.Business.Components.Downloader.Models.Db;

/// <summary>
/// A link submitted to the cloud download center: the task it became, the HTTP download carrying
/// it out, and the copy of the finished file the program keeps (its owned copy).
/// </summary>
public class CloudDownloadOperationDbModel
{
    public int Id { get; set; }
    public int DownloadTaskId { get; set; }
    public string Link { get; set; } = null!;
    public string DownloadId { get; set; } = null!;
    public string OutputDirectory { get; set; } = null!;
    public DateTime CreatedAt { get; set; }
    public CloudDownloadOwnedCopyStatus OwnedCopyStatus { get; set; }
    public string? OwnedCopyPath { get; set; }
    public long? OwnedCopyLength { get; set; }
    public string? OwnedCopySha256 { get; set; }
    public string? OwnedCopyError { get; set; }
    public DateTime? OwnedCopyUpdatedAt { get; set; }
}

/// <summary>None: an operation from before copies were tracked.</summary>
public enum CloudDownloadOwnedCopyStatus
{
    None = 0,
    Pending = 1,
    Ready = 2,
    Failed = 3
}
