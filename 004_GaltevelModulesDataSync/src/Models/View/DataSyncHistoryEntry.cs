/*
 * Declares the DataSyncHistoryEntry record among the data sync view models.
 */
namespace Galtevel.Modules.DataSync.Models.View;

public sealed record DataSyncHistoryEntry;
