namespace Galtevel.Modules.DataSync.Merging;

/// <summary>
/// The evidence the merge engine weighs for one entity's deletion event.
/// </summary>
public sealed record DataSyncEntityDeletionFacts(
    DataSyncVvRelation LocalToTombstone,
    bool CreatedBySync,
    int? ValueCount,
    bool HasOpenItem,
    bool HasPendingRecord,
    bool HasHeldChildren,
    bool MassDeletion
);
