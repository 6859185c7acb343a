/*
 * Records which verification stage was seen, for which optional workflow run, and when.
 */
namespace Galtevel.RenviRix.Business.Components.Downloader.Abstractions.Models;

public sealed record DownloadFileVerification(
    string Stage,
    int? WorkflowRunId,
    DateTimeOffset ObservedAt)
{
    /// <summary>
    /// Labels for the source and local-file verification stages.
    /// </summary>
    public const string Source = "VerifyingSource";
    public const string Local = "VerifyingLocalFiles";
}
