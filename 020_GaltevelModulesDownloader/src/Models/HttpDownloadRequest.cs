using Galtevel.Abstractions.Components.FileSystem;

namespace Galtevel.Modules.Downloader.Models;

/// <summary>
/// One file fetched over HTTP into OutputDirectory. Without FileName the name comes from the
/// response (Content-Disposition) or the URL's last segment.
/// </summary>
public sealed record HttpDownloadRequest(string Url, string OutputDirectory)
{
    public string? FileName { get; init; }
    /// <summary>The named client of IHttpClientFactory; null is the default client.</summary>
    public string? HttpClientName { get; init; }
    public int ParallelConnections { get; init; } = 1;
    /// <summary>How many times a broken transfer is continued with a Range request.</summary>
    public int MaxRetries { get; init; } = 3;
    /// <summary>0 means no limit.</summary>
    public long MaximumBytesPerSecond { get; init; }
    public TimeSpan Timeout { get; init; } = System.Threading.Timeout.InfiniteTimeSpan;
    public bool AllowOverwrite { get; init; } = true;
    public StorageWriteContext? WriteContext { get; init; }
    /// <summary>Names the transfer for network accounting, e.g. "http:{jobId}".</summary>
    public string? NetworkDownloadId { get; init; }
}

/// <summary>Percentage is null while the total length is unknown.</summary>
public sealed record HttpTransferProgress(string Stage, int? Percentage, long CompletedBytes, long? TotalBytes,
    long? SpeedBytesPerSecond);
