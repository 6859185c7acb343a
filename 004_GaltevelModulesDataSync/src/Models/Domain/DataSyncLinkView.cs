/*
 * Declares the DataSyncLinkView record among the data sync domain models.
 */
namespace Galtevel.Modules.DataSync.Models.Domain;

public sealed record DataSyncLinkView;
