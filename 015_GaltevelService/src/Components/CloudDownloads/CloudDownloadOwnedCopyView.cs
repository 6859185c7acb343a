namespace Galtevel.Service.Components.CloudDownloads;

/// <summary>
/// Status is the copy's (None, Pending, Ready or Failed), TaskStatus the download task's; Path,
/// Length and Sha256 describe a ready copy.
/// </summary>
public sealed record CloudDownloadOwnedCopyView(int TaskId, string Link, string Status, string TaskStatus,
    string? Path, long? Length, string? Sha256, string? Error, DateTime? UpdatedAt);
