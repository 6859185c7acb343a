namespace Galtevel.Service.Components.DataSync;

/// <summary>
/// One device, resolved for display: the id together with the name a person reads.
/// </summary>
public sealed record SyncActivityDevice(string Id, string Name);

/// <summary>
/// One row of sync activity — one (source, destination, data type) transfer, and how
/// that transfer is going.
/// </summary>
public sealed record SyncActivityRow(
    string Id,
    string Engine,
    string DataType,
    string State,
    string Phase,
    SyncActivityDevice Source,
    SyncActivityDevice Destination,
    DateTimeOffset? LastSuccessAtUtc = null,
    long? ItemCount = null,
    string? ErrorCode = null,
    string? Error = null,
    bool CachedDataAvailable = false,
    int? LinkId = null,
    string? LibraryEpoch = null,
    SyncActivityDevice? Worker = null,
    Galtevel.Service.Components.Federation.Processing.ResourceProcessingJobView? Job = null,
    int PendingDecisions = 0);

/// <summary>
/// One page of sync activity, with the total count, the offset of the next page
/// (<c>null</c> on the last page) and the devices and data types to filter by.
/// </summary>
public sealed record SyncActivityPage(
    IReadOnlyList<SyncActivityRow> Items,
    int Total,
    int? NextOffset,
    IReadOnlyList<SyncActivityDevice> Devices,
    IReadOnlyList<string> DataTypes);
