/*
 * Declares the DataSyncWireRecord record for the data sync wire format.
 */
namespace Galtevel.Modules.DataSync.Wire;

public sealed record DataSyncWireRecord;
