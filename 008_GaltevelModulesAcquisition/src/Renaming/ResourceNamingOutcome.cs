/*
 * Holds one outcome: an id, whether it succeeded, a message and an optional batch id.
 */
namespace Galtevel.Modules.Acquisition.Renaming;

public sealed record ResourceNamingOutcome(string Id, bool Success, string Message, string? BatchId = null);
