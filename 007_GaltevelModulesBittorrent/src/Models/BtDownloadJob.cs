/*
 * Models for a BitTorrent download: a download request, the job snapshot, and an exception that
 * carries that snapshot.
 */
using Galtevel.Abstractions.Components.FileSystem;

namespace Galtevel.Modules.Bittorrent.Models;

/// <summary>
/// A snapshot of one BitTorrent download. Once completed, OutputDirectory is the directory the
/// engine reported and Files the torrent's files.
/// </summary>
public sealed record BtDownloadJob
{
    public required string Id { get; init; }
    public required string Name { get; init; }
    public BtDownloadStatus Status { get; init; }
    public string? Stage { get; init; }
    /// <summary>
    /// Percentage, CompletedBytes and Files have setters, so they can change on an existing
    /// instance; the other properties are fixed after initialization.
    /// </summary>
    public int Percentage { get; set; }
    public long? CompletedBytes { get; set; }
    public long? TotalBytes { get; init; }
    public long? SpeedBytesPerSecond { get; init; }
    public int? Peers { get; init; }
    public string? Error { get; init; }
    public required string OutputDirectory { get; init; }
    public IReadOnlyList<string> Files { get; set; } = [];
    public DateTime CreatedAt { get; init; }
    public DateTime UpdatedAt { get; init; }
    public DateTime? CompletedAt { get; init; }
    /// <summary>
    /// Defaults to manual when the creator sets no source kind.
    /// </summary>
    public string SourceKind { get; init; } = "manual";
    public string? SourceId { get; init; }
    public int? WorkflowRunId { get; init; }
    public int? WorkflowDefinitionId { get; init; }
    public int? DownloadTaskId { get; init; }
    public int? DownloadResultId { get; init; }
    public bool IsLinked { get; init; }

    /// <summary>
    /// Deletable only when unlinked and in a finished state: a linked Completed job gives false,
    /// and so does a job in any other status.
    /// </summary>
    public bool CanDelete => !IsLinked &&
                             Status is BtDownloadStatus.Stopped or BtDownloadStatus.Completed or BtDownloadStatus.Failed;
}

/// <summary>Exactly one of MagnetUri, TorrentUrl and Metadata (the .torrent bytes) is given.</summary>
public sealed record BtDownloadRequest
{
    public string? MagnetUri { get; init; }
    public string? TorrentUrl { get; init; }
    public byte[]? Metadata { get; init; }
    public string? Name { get; init; }
    public required string OutputDirectory { get; init; }
    /// <summary>
    /// A request that sets no timeout gets one day.
    /// </summary>
    public TimeSpan Timeout { get; init; } = TimeSpan.FromDays(1);
    public string? IdempotencyKey { get; init; }
    public string SourceKind { get; init; } = "manual";
    public string? SourceId { get; init; }
    public int? WorkflowRunId { get; init; }
    public int? WorkflowDefinitionId { get; init; }
    public int? DownloadTaskId { get; init; }
    public int? DownloadResultId { get; init; }
    public StorageWriteContext? WriteContext { get; init; }
}

/// <summary>A job that ended Stopped or Failed while it was awaited.</summary>
public sealed class BtDownloadJobException(BtDownloadJob job)
    : Exception(job.Error ?? $"The BitTorrent download ended as {job.Status}.")
{
    /// <summary>
    /// The base message is the job's Error, or when that is null one built from Status, e.g.
    /// Stopped gives The BitTorrent download ended as Stopped.
    /// </summary>
    public BtDownloadJob Job { get; } = job;
}
