using Galtevel.Modules.Downloader.Cloud;

namespace Galtevel.Service.Components.DownloadIntents;

/// <summary>The download links to check or submit, one per entry.</summary>
public sealed record DownloadIntentRequest
{
    public List<string> Links { get; init; } = [];
}

/// <summary>
/// One link as the preflight found it: whether it can be taken, by which route, and what the
/// server said of it (file name, length, and whether it serves ranges, so a broken transfer
/// continues where it stopped). Reason says why a link cannot be taken.
/// </summary>
public sealed record DownloadIntentPreflightItem(string Link, bool CanTake, CloudDownloadRoute Route, string? Url,
    string? FileName, long? Length, bool Resumable, string? Reason);

public sealed record DownloadIntentPreflight(string OutputDirectory, IReadOnlyList<DownloadIntentPreflightItem> Items);

/// <summary>A submitted link: its download task and the HTTP download carrying it out.</summary>
public sealed record DownloadIntentTask(string Link, int TaskId, string DownloadId);

public sealed record DownloadIntentSubmission(string OutputDirectory, IReadOnlyList<DownloadIntentTask> Tasks,
    IReadOnlyList<DownloadIntentPreflightItem> Refused);
