namespace Galtevel.Modules.DataSync.Merging;

/// <summary>
/// The result of the tombstone circuit breaker: the pause reason and its detail.
/// </summary>
public sealed record DataSyncBreakerTrip(DataSyncPauseReason Reason, string Detail);
