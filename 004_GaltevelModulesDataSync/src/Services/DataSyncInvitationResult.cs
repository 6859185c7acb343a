/*
 * Pairs an invitation view with a nullable problem in one immutable record.
 */
namespace Galtevel.Modules.DataSync.Services;

public sealed record DataSyncInvitationResult(
    DataSyncInvitationView Invitation,
    DataSyncProblem? Problem);
