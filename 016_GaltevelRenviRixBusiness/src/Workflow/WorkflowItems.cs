namespace Galtevel.RenviRix.Business.Workflow;

/// <summary>A search query handed between workflow activities.</summary>
public sealed record WorkflowQueryItem
{
    public required string Query { get; init; }
}

/// <summary>A download task that finished, as the downloader hands it to workflows.</summary>
public sealed record DownloaderCompletedPayload
{
    public int DownloadTaskId { get; init; }
    public string? DownloadPath { get; init; }
}
