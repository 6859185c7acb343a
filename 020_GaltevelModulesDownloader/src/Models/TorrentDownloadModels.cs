namespace Galtevel.Modules.Downloader.Models;

/// <summary>Exactly one of MagnetUri, TorrentUrl and Metadata (the .torrent bytes) is set.</summary>
public sealed record TorrentDownloadRequest
{
    public string? MagnetUri { get; init; }
    public string? TorrentUrl { get; init; }
    public byte[]? Metadata { get; init; }
    public required string WorkingDirectory { get; init; }
    /// <summary>
    /// True: the torrent's files go straight into WorkingDirectory (under the torrent's own root
    /// name for a multi-file torrent); false: the engine may pick a subfolder of it.
    /// </summary>
    public bool UseWorkingDirectoryAsDestination { get; init; }
    public TimeSpan Timeout { get; init; }
}

public sealed record TorrentDownloadProgress(string Stage, int Percentage, long? CompletedBytes, long? TotalBytes,
    long? SpeedBytesPerSecond, int? Peers);

/// <summary>The directory holding the torrent's content and the full paths of its files.</summary>
public sealed record TorrentDownloadResult(string Directory, IReadOnlyList<string> Files);

/// <summary>A torrent that cannot be read or fetched; the message is safe to show.</summary>
public sealed class TorrentFileException(string message) : Exception(message);
