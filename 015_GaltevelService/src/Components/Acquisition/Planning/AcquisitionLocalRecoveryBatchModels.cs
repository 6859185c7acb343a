namespace Galtevel.Service.Components.Acquisition.Planning;

public sealed record AcquisitionLocalRecoveryBatchPreviewInput(IReadOnlyList<string>? Directories);

/// <summary>TargetDirectory, when set, is the volume the batch is sized against; else each folder's own.</summary>
public sealed record AcquisitionLocalRecoveryBatchCapacityInput(IReadOnlyList<string>? Directories, string? TargetDirectory);

public sealed record AcquisitionLocalRecoveryBatchApplyInput(IReadOnlyList<string>? Directories);

/// <summary>
/// One folder of a preview. Status: ready, missing, empty, duplicate (named twice) or adopted
/// (an acquisition already holds it).
/// </summary>
public sealed record AcquisitionLocalRecoveryBatchPreviewItem(
    string Directory, string Status, string Title, int FileCount, long TotalBytes);

public sealed record AcquisitionLocalRecoveryBatchPreview(
    IReadOnlyList<AcquisitionLocalRecoveryBatchPreviewItem> Items, int ReadyCount, long ReadyBytes);

public sealed record AcquisitionLocalRecoveryVolume(string VolumePath, long RequiredBytes, long AvailableBytes, bool Fits);

public sealed record AcquisitionLocalRecoveryBatchCapacityPreview(
    IReadOnlyList<AcquisitionLocalRecoveryVolume> Volumes, long RequiredBytes, bool Fits);

/// <summary>One folder of a batch. Status: pending, adopted, skipped or failed.</summary>
public sealed record AcquisitionLocalRecoveryBatchItem(
    string Directory, string Title, string Status, int? AcquisitionTaskId = null, string? Error = null);

/// <summary>
/// A batch adopting local folders into acquisition tasks. Status: running, paused, completed or
/// cancelled; it is kept in the data directory and runs on after a restart.
/// </summary>
public sealed record AcquisitionLocalRecoveryBatch(
    string Id,
    string Status,
    bool Restricted,
    DateTime CreatedAt,
    DateTime UpdatedAt,
    IReadOnlyList<AcquisitionLocalRecoveryBatchItem> Items)
{
    public int Total => Items.Count;
    public int Processed => Items.Count(i => i.Status != "pending");
}
