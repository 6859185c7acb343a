namespace Galtevel.Modules.DataSync.Services;

/// <summary>How a paused data-sync link resumes.</summary>
public enum DataSyncResumeAction
{
    Compensate
}
