namespace Galtevel.Modules.HttpDownloads.Models;

/// <summary>
/// A snapshot of one HTTP download. Files holds the published file once the job completed.
/// Linked jobs (keyed or owned by a workflow, task or source) are never removed by hand.
/// </summary>
public sealed record HttpDownloadJob
{
    public required string Id { get; init; }
    public required string Name { get; init; }
    public HttpDownloadStatus Status { get; init; }
    public string? Stage { get; init; }
    public int? Percentage { get; init; }
    public long CompletedBytes { get; init; }
    public long? TotalBytes { get; init; }
    public long? SpeedBytesPerSecond { get; init; }
    public string? Error { get; init; }
    public required string OutputDirectory { get; init; }
    public IReadOnlyList<string> Files { get; init; } = [];
    public DateTime CreatedAt { get; init; }
    public DateTime UpdatedAt { get; init; }
    public DateTime? CompletedAt { get; init; }
    public string SourceKind { get; init; } = "manual";
    public string? SourceId { get; init; }
    public int? WorkflowRunId { get; init; }
    public int? WorkflowDefinitionId { get; init; }
    public int? DownloadTaskId { get; init; }
    public int? DownloadResultId { get; init; }
    public bool IsLinked { get; init; }

    public bool CanDelete => !IsLinked &&
                             Status is HttpDownloadStatus.Stopped or HttpDownloadStatus.Completed or HttpDownloadStatus.Failed;
}

/// <summary>
/// What to download and who owns it. Requests with the same IdempotencyKey name one job.
/// </summary>
public sealed record HttpDownloadRequest
{
    public required string Url { get; init; }
    public required string OutputDirectory { get; init; }
    /// <summary>The name on disk; null takes the server's or the URL's name.</summary>
    public string? FileName { get; init; }
    public string? Name { get; init; }
    public string? IdempotencyKey { get; init; }
    public string? HttpClientName { get; init; }
    public int ParallelConnections { get; init; } = 4;
    public int MaxRetries { get; init; } = 3;
    public long MaximumBytesPerSecond { get; init; }
    public TimeSpan Timeout { get; init; } = TimeSpan.FromHours(4);
    public string SourceKind { get; init; } = "manual";
    public string? SourceId { get; init; }
    public int? WorkflowRunId { get; init; }
    public int? WorkflowDefinitionId { get; init; }
    public int? DownloadTaskId { get; init; }
    public int? DownloadResultId { get; init; }
    public Galtevel.Abstractions.Components.FileSystem.StorageWriteContext? WriteContext { get; init; }
}

/// <summary>A job that ended Stopped or Failed while it was awaited.</summary>
public sealed class HttpDownloadJobException(HttpDownloadJob job)
    : Exception(job.Error ?? $"The HTTP download ended as {job.Status}.")
{
    public HttpDownloadJob Job { get; } = job;
}
