/*
 * Merge part records: inbox payload, publication, staged pull, local kind state, peer base and
 * limits.
 */
namespace Galtevel.Modules.DataSync.Merging;

public sealed record DataSyncInboxPayload;

public sealed record DataSyncPublication;

public sealed record DataSyncStagedPull;

public sealed record DataSyncLocalKindState;

public sealed record DataSyncPeerBase;

public sealed record DataSyncLimits;
