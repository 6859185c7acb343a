/*
 * Declares the DataSyncKindCount record in the data sync models namespace.
 */
namespace Galtevel.Modules.DataSync.Models;

public sealed record DataSyncKindCount;
