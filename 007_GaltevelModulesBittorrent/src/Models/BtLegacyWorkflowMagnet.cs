/*
 * Immutable positional record bundling job, operation, attempt, magnet URI and output directory,
 * with value equality.
 */
namespace Galtevel.Modules.Bittorrent.Models;

public sealed record BtLegacyWorkflowMagnet(
    string JobId,
    string OperationId,
    int Attempt,
    string MagnetUri,
    string OutputDirectory);
