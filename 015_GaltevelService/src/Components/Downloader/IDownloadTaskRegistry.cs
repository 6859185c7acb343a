namespace Galtevel.Service.Components.Downloader;

/// <summary>The download-center tasks that managed download jobs carry out.</summary>
public interface IDownloadTaskRegistry
{
    /// <summary>
    /// Binds the job to its task (the job's DownloadTaskId, else the task already bound to it, else
    /// a new task) and returns the task's id.
    /// </summary>
    Task<int> EnsureBindingAsync(DownloadCenterBinding binding, CancellationToken ct);

    /// <summary>Marks whether the user stopped the task of a managed job ("http:{id}" or "bt:{id}").</summary>
    Task SetUserStoppedAsync(string managedDownloadId, bool userStopped, CancellationToken ct);
}
