/*
 * Lifecycle states of a downloader, and the reasons a download stops: manually, deferred, or at
 * application exit.
 */
namespace Galtevel.RenviRix.Business.Components.Downloader.Abstractions.Models.Constants;

public enum DownloaderStatus
{
    JustCreated,
    Starting,
    Downloading,
    Complete,
    Failed,
    Stopping,
    Stopped
}

/// <summary>Why a download stopped.</summary>
public enum DownloaderStopBy
{
    ManuallyStop,
    Defer,
    AppExit
}
