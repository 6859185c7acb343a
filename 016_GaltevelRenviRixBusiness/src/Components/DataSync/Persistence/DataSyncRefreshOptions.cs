using System.Collections.Generic;

namespace Galtevel.RenviRix.Business.Components.DataSync.Persistence;

/// <summary>
/// Options for a DataSync refresh. Use <see cref="None"/> for the
/// default behaviour (nothing listed to release).
/// </summary>
public sealed record DataSyncRefreshOptions(
    IReadOnlyCollection<(string DataSource, string ExternalId)>? ReleaseHeld = null)
{
    /// <summary>
    /// One shared instance; its ReleaseHeld is null rather than an empty collection.
    /// </summary>
    public static DataSyncRefreshOptions None { get; } = new();
}
